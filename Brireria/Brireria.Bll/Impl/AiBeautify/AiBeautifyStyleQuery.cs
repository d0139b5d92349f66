/*
 * Forwards the request for re-beautify style and composition options to the shared AI gateway and
 * returns its three-part result unchanged. The gateway supplies both lists and the error slot.
 */
using Brireria.Bll.Interface.AiBeautify;
using Brireria.Core.AiCommon.Api;
using Brireria.Core.AiCommon.Error;
using Brireria.Core.AiCommon.Model;

namespace Brireria.Bll.Impl.AiBeautify
{
    /// <summary>从云端取重新美化可选的风格与构图。</summary>
    public sealed class AiBeautifyStyleQuery : IAiBeautifyStyleQuery
    {
        private readonly AiCommonGateway _gateway;

        public AiBeautifyStyleQuery(AiCommonGateway gateway)
        {
            // A null gateway fails here at construction, not later on the first GetAsync call.
            _gateway = gateway ?? throw new ArgumentNullException(nameof(gateway));
        }

        public async Task<(IReadOnlyList<AiCommonStyleOption> Styles, IReadOnlyList<AiCommonStyleOption> Compositions, AiCommonError? Error)> GetAsync(CancellationToken cancellationToken = default)
        {
            var (styles, compositions, error) = await _gateway.GetStylesAsync(cancellationToken).ConfigureAwait(false);
            return (styles, compositions, error);
        }
    }
}
