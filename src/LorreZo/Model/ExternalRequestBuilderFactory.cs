/*
 * Chooses a concrete request builder for a print template type and runs it through a fixed
 * sequence of build steps. MakeExternalRequestBuilder asks GetExternalRequestBuilder for the
 * subclass. It then calls the login request, documents, request and extra request data steps in
 * that order before returning the builder. GetExternalRequestBuilder maps some types to a shared
 * builder and throws an AlertException for any type it does not list.
 */
namespace LorreZo.Model
{
    public static class ExternalRequestBuilderFactory
    {
        /// <summary>
        /// Returns a builder on which all four build steps have already run. The login request
        /// always comes first and the extension data last, so a step that uses what an earlier step
        /// stored gets it in this order.
        /// </summary>
        public static ExternalRequestBuilder MakeExternalRequestBuilder(LorreZo.Control.PrintTemplateType type, ExternalPrintInfo printInfo)
        {
            ExternalRequestBuilder builder = GetExternalRequestBuilder(type, printInfo);
            builder.BuildLoginRequest();
            builder.BuildDocuments();
            builder.BuildRequest();
            builder.BuildExtRequestData();
            return builder;
        }

        /// <summary>
        /// Only constructs the builder and runs no build step, so a caller using this directly must
        /// invoke the steps itself. Each call creates a new instance from the given printInfo.
        /// </summary>
        public static ExternalRequestBuilder GetExternalRequestBuilder(LorreZo.Control.PrintTemplateType type, ExternalPrintInfo printInfo)
        {
            switch (type)
            {
                // CAINIAO and YOUZAN fall through to the same case, so both template types are
                // built by CainiaoRequestBuilder.
                case LorreZo.Control.PrintTemplateType.CAINIAO:
                case LorreZo.Control.PrintTemplateType.YOUZAN:
                    return new CainiaoRequestBuilder(printInfo);
                case LorreZo.Control.PrintTemplateType.PDD:
                    return new PddRequestBuilder(printInfo);
                case LorreZo.Control.PrintTemplateType.YUNJI:
                    return new YunJiRequestBuilder(printInfo);
                case LorreZo.Control.PrintTemplateType.JD:
                    return new JdRequestBuilder(printInfo);
                case LorreZo.Control.PrintTemplateType.DOUYIN:
                    return new DouYinRequestBuilder(printInfo);
                case LorreZo.Control.PrintTemplateType.KUAISHOU:
                    return new KuaiShouRequestBuilder(printInfo);
                case LorreZo.Control.PrintTemplateType.MEITUAN:
                    return new MeiTuanRequestBuilder(printInfo);
                case LorreZo.Control.PrintTemplateType.WEIPINHUI:
                    return new WeiPinHuiRequestBuilder(printInfo);
                // SFPDF and JDPDF share the PDF builder, which is a different class from the one
                // used for NORVITO.
                case LorreZo.Control.PrintTemplateType.SFPDF:
                case LorreZo.Control.PrintTemplateType.JDPDF:
                    return new NorviToPdfRequestBuilder(printInfo);
                case LorreZo.Control.PrintTemplateType.TXHJ:
                    return new HuiJuRequestBuilder(printInfo);
                case LorreZo.Control.PrintTemplateType.NORVITO:
                    return new NorviToRequestBuilder(printInfo);
                case LorreZo.Control.PrintTemplateType.NORVITO_SEQUENCE:
                    return new NorviToSequenceRequestBuilder(printInfo);
                case LorreZo.Control.PrintTemplateType.HUAWEI:
                    return new HuaWeiRequestBuilder(printInfo);
                case LorreZo.Control.PrintTemplateType.XIAOHONGSHU:
                    return new XHSRequestBuilder(printInfo);
                case LorreZo.Control.PrintTemplateType.WXVIDEO:
                    return new WxVideoRequestBuilder(printInfo);
                case LorreZo.Control.PrintTemplateType.DEWU:
                    return new DEWURequestBuilder(printInfo);
                case LorreZo.Control.PrintTemplateType.AKC:
                    return new AKCRequestBuilder(printInfo);
                case LorreZo.Control.PrintTemplateType.LOCAL:
                    return new NorviToLocalRequestBuilder(printInfo);
                case LorreZo.Control.PrintTemplateType.NORVITO_FIX_SEQUENCE:
                    return new NorviToFixRequestBuilder(printInfo);
                case LorreZo.Control.PrintTemplateType.NORVITO_PICKLIST_SEQUENCE:
                    return new NorviToPickListRequestBuilder(printInfo);
                // Any template type not matched above ends here and raises an AlertException
                // saying the print type is not supported.
                default:
                    throw new Htmlayout.AlertException("不支持该打印类型");
            }
        }


    }
}
