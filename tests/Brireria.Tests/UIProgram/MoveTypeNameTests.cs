using Brireria.Core.Program.Models.Enums;
using Newtonsoft.Json;
using Xunit;

namespace Brireria.Tests.UIProgram;

/// <summary>
/// MoveType's other spellings of MARQUEE_UP must not become the name written to the program JSON
/// (the weather's new members change which of the equal names the converter finds).
/// </summary>
public class MoveTypeNameTests
{
    [Fact]
    public void MoveTypes_KeepTheirProtocolNames()
    {
        MoveType[] types = [MoveType.CLOCK_WISE, MoveType.MARQUEE_UP, MoveType.Static, MoveType.MARQUEE_LEFT, MoveType.MARQUEE_RIGHT];
        Assert.Equal("[\"CLOCK_WISE\",\"MARQUEE_UP\",\"Static\",\"MARQUEE_LEFT\",\"MARQUEE_RIGHT\"]", JsonConvert.SerializeObject(types));
    }
}
