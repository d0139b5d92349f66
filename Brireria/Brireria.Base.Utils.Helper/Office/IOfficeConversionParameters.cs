namespace Brireria.Base.Utils.Helper.Office
{
    /// <summary>
    /// Office 文档转图片的参数，每种文档一个实现
    /// </summary>
    public interface IOfficeConversionParameters
    {
    }
}
