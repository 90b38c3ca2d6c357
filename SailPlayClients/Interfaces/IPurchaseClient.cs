/*
 * Declares the SailPlay purchase calls: create, with or without a user id field, delete by order
 * number, and calculate; each returns a RestResponse typed by its answer content.
 */
using Awesome.Iiko.SailPlayClients.Params;
using Awesome.Iiko.SailPlayClients.ResponceContent;
using RestSharp;
using System.Collections.Generic;

namespace Awesome.Iiko.SailPlayClients.Interfaces
{
    public interface IPurchaseClient
    {
        RestResponse<PurchaseResponceContent> CreatePurchase(Dictionary<CreatePurchaseParam, object> parameters);

        RestResponse<PurchaseResponceContent> CreatePurchase(Dictionary<CreatePurchaseParam, object> parameters, KeyValuePair<UserIdParam, object> userId);

        RestResponse<PurchaseResponceContent> DeletePurchase(string orderNum);

        RestResponse<CalcResponceContent> Calc(Dictionary<CalcParam, object> parameters);
    }
}
