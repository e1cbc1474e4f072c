/*
 * One-member enum; RTag attributes give the type a namespace string and the Fault member its name.
 */
namespace Quanotra.Xml
{
    [Quanotra.ComponentModel.RTag("http:://schemas.xmlsoap.org/soap/envelope/")]
    public enum SoapFaultTag
    {
        /// <summary>Fault</summary>
        [Quanotra.ComponentModel.RTag("Fault")]
        Fault,
    }
}
