/*
 * Turns the purchase and calc calls into SailPlay form POSTs. Each public method maps its
 * enum-keyed arguments to field names through ParamNames and passes them to Send, which encodes
 * each non-null value, executes the request and returns a typed copy of the response. The only
 * state is the client and two settings strings, set once in the constructor.
 */
using Awesome.Iiko.SailPlayClients.Interfaces;
using Awesome.Iiko.SailPlayClients.Params;
using Awesome.Iiko.SailPlayClients.ResponceContent;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Awesome.Iiko.SailPlayClients
{
    /// <summary>
    /// SailPlay API v2 client: each call is one form POST carrying the token and the store department.
    /// </summary>
    public class SailPlayClient : IPurchaseClient
    {
        /// <summary>
        /// Used both to write values and to parse answers: names become snake_case (NewPrice and
        /// new_price) and null properties are left out, so an unset CloseDateTime is not sent.
        /// </summary>
        private static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
        {
            ContractResolver = new DefaultContractResolver { NamingStrategy = new SnakeCaseNamingStrategy() },
            NullValueHandling = NullValueHandling.Ignore,
        };

        /// <summary>
        /// Keyed by Enum so all three parameter enums share one table; boxed enums are equal only
        /// with the same type and value, so CalcParam.Cart and CreatePurchaseParam.Cart are
        /// separate keys. A member with no entry makes Param throw KeyNotFoundException.
        /// </summary>
        private static readonly Dictionary<Enum, string> ParamNames = new Dictionary<Enum, string>
        {
            { CreatePurchaseParam.OrderNum, "order_num" },
            { CreatePurchaseParam.Promocodes, "promocodes" },
            { CreatePurchaseParam.PointsSum, "points" },
            { CreatePurchaseParam.Cart, "cart" },
            { CreatePurchaseParam.Verbose, "verbose" },
            { CreatePurchaseParam.PurchaseAttributes, "attrs" },
            { UserIdParam.Phone, "user_phone" },
            { CalcParam.Phone, "user_phone" },
            { CalcParam.Promocodes, "promocodes" },
            { CalcParam.Cart, "cart" },
            { CalcParam.Verbose, "verbose" },
        };

        private readonly RestClient client;
        private readonly string token;
        private readonly string storeDepartmentId;

        public SailPlayClient(string baseAddress, string token, string storeDepartmentId)
        {
            client = new RestClient(baseAddress);
            this.token = token;
            this.storeDepartmentId = storeDepartmentId;
        }

        public RestResponse<PurchaseResponceContent> CreatePurchase(Dictionary<CreatePurchaseParam, object> parameters)
        {
            return Send<PurchaseResponceContent>("api/v2/purchases/new/", parameters.Select(Param));
        }

        public RestResponse<PurchaseResponceContent> CreatePurchase(Dictionary<CreatePurchaseParam, object> parameters, KeyValuePair<UserIdParam, object> userId)
        {
            // The user id goes as one more form field after the dictionary's fields, e.g.
            // UserIdParam.Phone becomes user_phone.
            return Send<PurchaseResponceContent>("api/v2/purchases/new/", parameters.Select(Param).Append(Param(userId)));
        }

        public RestResponse<PurchaseResponceContent> DeletePurchase(string orderNum)
        {
            // A null orderNum is dropped in Send, so the request then goes without order_num.
            return Send<PurchaseResponceContent>("api/v2/purchases/delete/", new[] { Param(new KeyValuePair<CreatePurchaseParam, object>(CreatePurchaseParam.OrderNum, orderNum)) });
        }

        public RestResponse<CalcResponceContent> Calc(Dictionary<CalcParam, object> parameters)
        {
            return Send<CalcResponceContent>("api/v2/marketing-actions/calc/", parameters.Select(Param));
        }

        private static KeyValuePair<string, object> Param<TParam>(KeyValuePair<TParam, object> parameter) where TParam : Enum
        {
            return new KeyValuePair<string, object>(ParamNames[parameter.Key], parameter.Value);
        }

        private RestResponse<T> Send<T>(string resource, IEnumerable<KeyValuePair<string, object>> parameters)
        {
            var request = new RestRequest(resource, Method.Post)
                .AddParameter("token", token)
                .AddParameter("store_department_id", storeDepartmentId);

            // Strings and numbers go as they are; lists, the cart and the attributes go as JSON. A null is not sent.
            foreach (var parameter in parameters.Where(item => item.Value != null))
            {
                // IConvertible covers strings, numbers, bools, enums and DateTime, e.g. 12.5m
                // gives "12.5" in any culture; anything else, such as the cart or
                // PurchaseAttributes, is serialized with JsonSettings, so a cart line's Sku
                // becomes "sku" while dictionary keys like "1" stay as they are.
                request.AddParameter(parameter.Key, parameter.Value is IConvertible value
                    ? value.ToString(CultureInfo.InvariantCulture)
                    : JsonConvert.SerializeObject(parameter.Value, JsonSettings));
            }

            RestResponse response = client.Execute(request);

            // Data is parsed only when IsSuccessful, meaning a completed call with a 2xx status;
            // otherwise it stays null and the caller reads StatusCode and ErrorMessage. A parsed
            // answer can still carry status "error", which only Data.Status shows.
            return new RestResponse<T>(request)
            {
                StatusCode = response.StatusCode,
                ResponseStatus = response.ResponseStatus,
                Content = response.Content,
                ErrorMessage = response.ErrorMessage,
                ErrorException = response.ErrorException,
                Data = response.IsSuccessful ? JsonConvert.DeserializeObject<T>(response.Content, JsonSettings) : default,
            };
        }
    }
}
