/*
 * WCF service contract: two operations submit an OrderInfo and return a ResponseObject, and two
 * look up availability or capacity for a zip code.
 */
using ModelServices.Models;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net.Http;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Threading.Tasks;
using System.Web.Script.Services;
using System.Web.Services;

namespace RouterServices
{
    [ServiceContract]
    public interface IRouterService
    {
        [OperationContract]
        ResponseObject SubmitWebOrderBooking(OrderInfo order);

        [OperationContract]
        ResponseObject SubmitNPSOrder(OrderInfo order);

        /// <summary>
        /// Runs asynchronously and returns a non-generic IList; the start date arrives as a string.
        /// </summary>
        [OperationContract]
        Task<IList> GetAvailibility(string productRefId, string zipCode, string startDate);

        /// <summary>
        /// Also exposed as a script web method with a JSON response, taking a DateTime range
        /// instead of a string date.
        /// </summary>
        [OperationContract, WebMethod, ScriptMethod(ResponseFormat = ResponseFormat.Json)]
        IList<AvailabilityInfo> GetCapacityByZipCode(string productType, DateTime startDate, DateTime endDate, string zipCode);
    }
}
