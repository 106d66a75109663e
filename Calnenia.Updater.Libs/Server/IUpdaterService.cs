/*
 * WCF contract with two POST operations, each with a wrapped body style, that return the hub URL
 * and the server's machine name.
 */
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Web;
using Calnenia.Updater.Libs.Applications;

namespace Calnenia.Updater.Libs.Server 
{
    [ServiceContract]
    public interface IUpdaterService
    {
        [WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.Wrapped)]
        [OperationContract]
        string GetHubUrl();
        [WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.Wrapped)]
        [OperationContract]
        string GetServerMachineName();
    }
}
