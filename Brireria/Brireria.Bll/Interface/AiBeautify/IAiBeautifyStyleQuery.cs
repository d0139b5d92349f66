/*
 * A contract for fetching the selectable styles and compositions in one call. Failure is reported
 * through the Error element of the returned tuple, not by throwing.
 */
using Brireria.Core.AiCommon.Error;
using Brireria.Core.AiCommon.Model;

namespace Brireria.Bll.Interface.AiBeautify
{
    /// <summary>重新美化可选的风格与构图。</summary>
    public interface IAiBeautifyStyleQuery
    {
        Task<(IReadOnlyList<AiCommonStyleOption> Styles, IReadOnlyList<AiCommonStyleOption> Compositions, AiCommonError? Error)> GetAsync(CancellationToken cancellationToken = default);
    }
}
