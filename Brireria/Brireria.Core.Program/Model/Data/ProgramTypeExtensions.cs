/*
 * Adds IsJtProgram, an extension that is true only for ProgramType.JtProgram.
 */
namespace Brireria.Core.Program.Model.Data;

public static class ProgramTypeExtensions
{
	public static bool IsJtProgram(this ProgramType programType)
	{
		return programType == ProgramType.JtProgram;
	}
}
