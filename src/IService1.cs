/*
 * Declares the WCF contract that exposes dropreq as a JSON POST at /decryptReq, reading the body
 * as a leadstatusreq and returning a string.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.ServiceModel.Web;

namespace Provider_Search
{
    [ServiceContract]
    public interface IService1
    {
      

        [OperationContract]
        [WebInvoke(UriTemplate = "/decryptReq", RequestFormat = WebMessageFormat.Json,
        ResponseFormat = WebMessageFormat.Json, Method = "POST")]
        string dropreq(leadstatusreq request);
    }
}
