/*
 * Sends product searches and cart updates to a remote REST service and exchanges settings, logs
 * and results with the desktop host through native calls. Each entry point first asks the host,
 * through QBPC_GetData, for a service URL, cart ID or default query. It then builds an XML body by
 * string concatenation and posts it with RestSharp. The cart, savings and recommendation requests
 * run on thread-pool threads through delegate BeginInvoke, and their callbacks call EndInvoke.
 * Cart results go to a notify delegate held in a static field. Savings totals go back to the host
 * through QBPC_ExecuteCmd, while QueryRecommendedProducts writes straight into the view model it
 * is given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using RestSharp;
using KeteraResponse;
using System.Windows;
using EasySaver.ViewModel;
using System.Runtime.InteropServices;
using EasySaver.Util;

namespace EasySaver
{
    /// <summary>
    /// Instances have no fields of their own, and every request creates its own RestClient, so
    /// creating a new instance per call, as REST_Client does, is enough. Only m_dNotifyAddedToCart
    /// is shared.
    /// </summary>
    class RESTClientKetera
    {
        /// <summary>
        /// These private delegate types let the blocking REST calls run through BeginInvoke on a
        /// pool thread. Each delegate is passed as AsyncState, so its callback can call EndInvoke
        /// on the same instance.
        /// </summary>
        private delegate RestResponse<AddToCartResponse> DelegateAddProductsToCart(List<SelectedProduct> products);

        /// <summary>
        /// Receives true when the cart post produced a response object and false when AddToCart
        /// returned null. It is invoked on the pool thread that finished the call.
        /// </summary>
        public delegate void DelegateNotifyAddedToCart(bool bResult);
        /// <summary>
        /// Static, so all instances share it: a second AddProductsToCart before the first completes
        /// replaces the delegate that both completions will call.
        /// </summary>
        private static DelegateNotifyAddedToCart m_dNotifyAddedToCart;

        /// <summary>
        /// Returns nothing, so the results of QueryRecommendedProducts reach the UI only through
        /// the view model passed in with the items.
        /// </summary>
        private delegate void DelegateGetRecommendedProducts(List<QBItem> qbitems, RecommendedProductsViewModel model);

        private delegate RestResponse<KeteraResponse.QueryResponses> DelegateQueryPotentialSavings(List<QBItem> qbitems);

        /// <summary>
        /// Callers that read a value pass a struct by ref with a default already in m_strData and
        /// m_nSize set to its length. A return of 1 means the host's value is now in m_strData. Any
        /// other return leaves the caller's default unused.
        /// </summary>
        [DllImport("Features.DLL")]
        public static extern int QBPC_GetData(string strCmd,ref stOutData data);

        [DllImport("FeaturesBridge.DLL")]
        public static extern int StartWorksExecuteQBCommand(string cmd);

        /// <summary>
        /// WriteSavings uses this to push the formatted savings text to the host under the command
        /// name UpdateSavings.
        /// </summary>
        [DllImport("Appcore.DLL")]
        public static extern int QBPC_ExecuteCmd(string strCmd, string strData);

        /// <summary>
        /// Target type that RestSharp deserializes the cart service's reply into; cartcount is kept
        /// as the string received.
        /// </summary>
        public class AddToCartResponse
        {
            public string cartcount { get; set; }

            public AddToCartResponse()
            {

            }
        }
        /// <summary>
        /// One line of the cart post. Every value is a string written into the XML as it is, except
        /// productTitle, which GetCartItemString HTML-encodes.
        /// </summary>
        public class SelectedProduct
        {
            public string id { get; set; }
            public string quantity { get; set;}
            public string unitListPrice { get; set; }
            public string unitSalesPrice { get; set; }
            public string productTitle { get; set; }
            public SelectedProduct() { }
        }

        /// <summary>
        /// Returns the host's cart ID when it answers 1, else an empty string (so View Cart stays
        /// disabled). Any exception yields an empty string too, and AddToCart then sends an empty
        /// cartId.
        /// </summary>
        public string GetCartID()
        {
            string strReturn;

            try
            {
                stOutData outData;
                outData = new stOutData();
                // The seed and its length go in with the call, and the host's cart ID is read back
                // from the same field after the by-ref call.
                outData.m_strData = "123";
                outData.m_nSize = (UInt32)outData.m_strData.Length;

                strReturn = QBPC_GetData("GetCartID", ref outData) == 1 ? outData.m_strData : string.Empty;
            }
            catch (Exception e)
            {
                strReturn = string.Empty;
            }
            return strReturn;
        }

        /// <summary>
        /// Follows the same pattern as the URL getters: the built-in Query text goes in as the
        /// default, and a return of 1 puts the host's text into strVal. Any other return gives
        /// false and leaves strVal untouched; an exception sets it to empty.
        /// </summary>
        private bool GetDefaultQueryString(ref string strVal)
        {
            stOutData outData;
            outData = new stOutData();

            try
            {
                // The default asks for up to 10 results from offset 0, with an exact category
                // match, sorted by item_title in ascending order. It is a bare Query element,
                // which QueryRecommendedProducts places inside its QueryRequests wrapper.
                outData.m_strData = 
                    "<Query queryID=\"defaulrecommendations\"" +
                    " profile=\"intuit_qbpc_match\"><Records" +
                    " maxResults=\"10\" startAt=\"0\"/><Constraints>" +
                    "<Match field=\"category_name\" exact=\"true\">" +
                    "Featured Products</Match></Constraints><Sorting>" + 
                    "<Sort field=\"item_title\" order=\"ASCENDING\"/>" +
                    "</Sorting></Query>";

                outData.m_nSize = (UInt32)outData.m_strData.Length;
                int nReturn;
                nReturn = QBPC_GetData("GetDeafultQueryString", ref outData);
                if (nReturn == 1)
                {
                    strVal = outData.m_strData;
                    return true;
                }
            }
            catch (Exception e)
            {
                strVal = string.Empty;
            }
            return false;
        }

        /// <summary>
        /// On a return of 1 the host's URL replaces the default and true is returned. Otherwise
        /// strVal is unchanged, or empty after an exception. AddToCart posts only when this returns
        /// true.
        /// </summary>
        private bool GetAddToCartUrl(ref string strVal)
        {
            stOutData outData;
            outData = new stOutData();

            try
            {
                outData.m_strData = @"https://purchasingcenter.example/qbpc/services/shoppingcart";
                outData.m_nSize = (UInt32)outData.m_strData.Length;
                int nReturn;
                nReturn = QBPC_GetData("GetAddToCartUrl", ref outData);
                if (nReturn == 1)
                {
                    strVal = outData.m_strData;
                    return true;
                }
            }
            catch (Exception e)
            {
                strVal = string.Empty;
            }
            return false;
        }

        /// <summary>
        /// The only URL getter visible outside this class. It follows the same exchange and the
        /// same results as GetAddToCartUrl.
        /// </summary>
        public bool GetViewCartUrl(ref string strVal)
        {
            stOutData outData;
            outData = new stOutData();

            try
            {
                outData.m_strData = @"https://purchasingcenter.example/qbpc/shopping_cart.html?operation=view%26qbpcCart=";
                outData.m_nSize = (UInt32)outData.m_strData.Length;
                int nReturn;
                nReturn = QBPC_GetData("GetViewCartUrl", ref outData);
                if (nReturn == 1)
                {
                    strVal = outData.m_strData;
                    return true;
                }
            }
            catch (Exception e)
            {
                strVal = string.Empty;
            }
            return false;
        }

        /// <summary>
        /// Same exchange as the other URL getters but without a catch, so a failing native call
        /// throws to the caller. QueryPotentialSavings catches that itself, and from
        /// QueryRecommendedProducts it reaches CallbackGetRecommendationsResponse.
        /// </summary>
        private bool GetRecommendedProductsUrl(ref string strVal)
        {
            stOutData outData;
            outData = new stOutData();
            outData.m_strData = @"https://search.ketera.com/search-service/service";
            outData.m_nSize = (UInt32)outData.m_strData.Length;

            int nReturn;
            nReturn = QBPC_GetData("GetRecommendedProductsUrl", ref outData);
            if (nReturn == 1)
            {
                strVal = outData.m_strData;
                return true;
            }
            return false;
        }
        /// <summary>
        /// Builds a line of the form newline, local time, " - ", message, and hands it to the
        /// host's LogError command. The return value is ignored, and with no catch a failing native
        /// call throws to the caller.
        /// </summary>
        public static void LogError(string strError)
        {
            StringBuilder strErrorText = new StringBuilder();
            strErrorText.Append("\n");
            strErrorText.Append(DateTime.Now.ToString());
            strErrorText.Append(" - ");
            strErrorText.Append(strError);

            stOutData outData;
            outData = new stOutData();
            outData.m_strData = strErrorText.ToString();
            outData.m_nSize = (UInt32)outData.m_strData.Length;

            QBPC_GetData("LogError", ref outData);    
        }

        /// <summary>
        /// Runs on the pool thread when AddToCart finishes and turns its response into the boolean
        /// passed to the stored notify delegate.
        /// </summary>
        private static void CallbackProcessResponseAddProductsToCart(IAsyncResult result)
        {
            try
            {
                // EndInvoke on the same delegate that started the call collects AddToCart's result
                // and rethrows any exception it raised.
                DelegateAddProductsToCart delegateAddProductsToCart = (RESTClientKetera.DelegateAddProductsToCart)result.AsyncState;
                RestResponse<AddToCartResponse> response = delegateAddProductsToCart.EndInvoke(result);

                // The result is false only when AddToCart returned null, which happens when no
                // add-to-cart URL was obtained. Any response object counts as true, whatever its
                // status.
                bool bResult = true;

                if (response == null)
                {
                    bResult = false;
                }

                // Called on the pool thread, so a handler that touches WPF objects has to dispatch
                // to the UI thread itself.
                if (m_dNotifyAddedToCart != null)
                {
                    m_dNotifyAddedToCart(bResult);
                }
            }
            catch (Exception e)
            {
                // An exception here, including one rethrown by EndInvoke, skips the notification,
                // so the caller gets no reply at all.
                string message = e.Message;
            }
        }

        /// <summary>
        /// Stores dNotify, starts AddToCart on a pool thread and returns at once; completion is
        /// reported only through dNotify. The catch covers only starting the call, not failures
        /// inside AddToCart.
        /// </summary>
        public void AddProductsToCart(List<SelectedProduct> products,DelegateNotifyAddedToCart dNotify)
        {
            try
            {
                m_dNotifyAddedToCart = dNotify;
                DelegateAddProductsToCart dmethod = new DelegateAddProductsToCart(AddToCart);

                dmethod.BeginInvoke(products,
                    new AsyncCallback(CallbackProcessResponseAddProductsToCart), dmethod);
            }
            catch(Exception e)
            {
                LogText(e.Message);
            }
        }

        /// <summary>
        /// Posts all selected products as one ShoppingCart document and blocks until RestSharp
        /// returns. Returns null without sending anything when the add-to-cart URL lookup fails.
        /// </summary>
        public RestResponse<AddToCartResponse> AddToCart(List<SelectedProduct> products)
        {
            RestResponse<AddToCartResponse> response = null;

            var client = new RestClient();

            string strURL = null;

            if (GetAddToCartUrl(ref strURL))
            {
                client.BaseUrl = new Uri(strURL);

                //gather rquired information to be sent to API
                var request = new RestRequest();
                request.Method = Method.POST;
                // The content type is set as an explicit header. For a RequestBody parameter,
                // RestSharp takes the parameter name as the body's content type, which is why the
                // body parameter below is named application/xml.
                request.AddParameter("Content-Type", "application/xml", ParameterType.HttpHeader);

                StringBuilder strProductsBuffer = new StringBuilder();
                // Example with one product of id 7 and quantity 2: the body is a ShoppingCart
                // element holding a cartId element followed by an Item element with id 7 and
                // quantity 2. An empty cart ID gives an empty cartId element, and an empty list
                // posts the cartId alone.
                strProductsBuffer.Append("<ShoppingCart><cartId>");
                strProductsBuffer.Append(GetCartID());
                strProductsBuffer.Append("</cartId>");
                foreach (SelectedProduct product in products)
                {
                    strProductsBuffer.Append(GetCartItemString(product));
                }
                strProductsBuffer.Append("</ShoppingCart>");

                request.AddParameter("application/xml", strProductsBuffer.ToString(), ParameterType.RequestBody);

                  // Execute blocks until the reply arrives and deserializes it into
                  // AddToCartResponse. The result is cast to the concrete type this method
                  // returns.
                  response = (RestResponse<AddToCartResponse>)client.Execute<AddToCartResponse>(request);
            }
            return response;
        }

        /// <summary>
        /// Fields are written in the fixed order id, quantity, productTitle, unitListPrice,
        /// unitSalesPrice. Only the title is encoded, so "Soap &amp; Towels" becomes "Soap
        /// &amp;amp; Towels". The other values must already be valid XML text.
        /// </summary>
        private string GetCartItemString(SelectedProduct product)
        {
            StringBuilder strBuffer = new StringBuilder();
            strBuffer.Append("<Item><id>");
            strBuffer.Append(product.id);
            strBuffer.Append("</id><quantity>");
            strBuffer.Append(product.quantity);
            strBuffer.Append("</quantity><productTitle>");
            strBuffer.Append(System.Net.WebUtility.HtmlEncode(product.productTitle));
            strBuffer.Append("</productTitle><unitListPrice>");
            strBuffer.Append(product.unitListPrice);
            strBuffer.Append("</unitListPrice><unitSalesPrice>");
            strBuffer.Append(product.unitSalesPrice);
            strBuffer.Append("</unitSalesPrice></Item>");
            return strBuffer.ToString();
        }

        /// <summary>
        /// Completes QueryPotentialSavings and passes its response, which may be null, to
        /// ProcessResponseSavings. Anything that still escapes is caught here and kept on the pool
        /// thread.
        /// </summary>
        private static void CallbackProcessResponsePotentialSavings(IAsyncResult result)
        {
            try
            {
                DelegateQueryPotentialSavings del = (RESTClientKetera.DelegateQueryPotentialSavings)result.AsyncState;
                RestResponse<KeteraResponse.QueryResponses> response = del.EndInvoke(result);

                ProcessResponseSavings(response);
            }
            catch (Exception e)
            {
                string message = e.Message;
            }
        }

        /// <summary>
        /// Parses the item XML with FromXML, then queries in the background and returns before the
        /// total is known; the total reaches the host only through WriteSavings. Unlike
        /// UpdateRecommendedProducts, it also runs with an empty item list, which posts a
        /// QueryRequests element with no Query inside.
        /// </summary>
        public void UpdatePotentialSavings(string strXML_QBItems, string strXML_Storage)
        {
            FromXML convert = new FromXML();

            List<QBItem> qbitems = convert.GetQBItems(strXML_QBItems);
 
            DelegateQueryPotentialSavings dmethod = new DelegateQueryPotentialSavings(QueryPotentialSavings);

            dmethod.BeginInvoke(qbitems,
            new AsyncCallback(CallbackProcessResponsePotentialSavings), dmethod);
        }

        /// <summary>
        /// Sends one keyword Query per item inside a single QueryRequests document and returns the
        /// deserialized response. Returns null when anything throws, including when no URL was
        /// obtained and strURL is still null for the Uri constructor.
        /// </summary>
        public RestResponse<QueryResponses> QueryPotentialSavings(List<QBItem> qbitems)
         {
            RestResponse<KeteraResponse.QueryResponses> response = null;

            try
            {
                List<RecommendedProduct> recommendedProducts = new List<RecommendedProduct>();

                var client = new RestClient();

                string strURL = null;

                GetRecommendedProductsUrl(ref strURL);

                client.BaseUrl = new Uri(strURL);

                //gather rquired information to be sent to API
                var request = new RestRequest();
                request.Method = Method.POST;
                request.AddParameter("Content-Type", "application/xml", ParameterType.HttpHeader);
                StringBuilder strBuffer = new StringBuilder();

                // The namespace and schema attributes wrap all queries in one request. Each Query
                // carries the item's ID as its queryID, and that value comes back as the matching
                // response's queryID.
                strBuffer.Append("<ss1:QueryRequests xmlns:ss1=\"");
                strBuffer.Append("http://www.reardencommerce.com/SearchService_v1\"");
                strBuffer.Append(" xmlns:xsi=\"");
                strBuffer.Append("http://www.w3.org/2001/XMLSchema-instance\"");
                strBuffer.Append(" xsi:schemaLocation=\"");
                strBuffer.Append("http://www.reardencommerce.com/SearchService_v1");
                strBuffer.Append(" SearchService_v1.xsd\">");

                // Items go out in list order. A null Name on any item throws inside GetQueryString
                // and abandons the whole request.
                foreach (QBItem item in qbitems)
                {
                    strBuffer.Append(GetQueryString(item));
                }
                strBuffer.Append("</ss1:QueryRequests>");

                LogText(strBuffer.ToString());

                request.AddParameter("body",strBuffer.ToString(), ParameterType.RequestBody);

                // Blocks until the service answers, then deserializes the reply into
                // QueryResponses, whose responses list ProcessResponseSavings walks.
                response = (RestResponse<QueryResponses>)client.Execute<QueryResponses>(request);
            }
            catch (Exception e)
            {
            }

            return response;
        }

        public static void LogText(string strTxt)
        {
        }

        /// <summary>
        /// Sums, over all responses, the difference between list and sale price of the first match
        /// in each. It formats the total as currency and sends it to the host. If the response, its
        /// data, its content or its response list is null, the total stays 0, and that zero is
        /// still sent.
        /// </summary>
        private static void ProcessResponseSavings(RestResponse<KeteraResponse.QueryResponses> response)
        {
            PotentialSavings savings = new PotentialSavings();

            try
            {
                double dSavings = 0;

                bool bResponse = true;

                if (response == null || response.Data == null || response.Content == null || response.Data.responses == null)
                {
                    bResponse = false;        
                }
                if (bResponse) 
                { 
                    LogText(response.Content.ToString());

                    foreach (KeteraResponse.Response responseItem in response.Data.responses)
                    {
                        if (responseItem != null)
                        {
                            RecommendedProduct recommendedProduct = new RecommendedProduct();
                            recommendedProduct.Id = responseItem.queryID;

                            if (responseItem.summary != null)
                            {
                                // summary[0] and timing[0] are indexed directly. The timestamp is
                                // overwritten for each response, so the last response that has one
                                // wins, and only strSavings reaches the host.
                                if (responseItem.summary[0] != null)
                                {
                                    if (responseItem.summary[0].timing[0] != null)
                                    {
                                        savings.strTimestamp = responseItem.summary[0].timing[0].timestamp;
                                    }
                                }
                            }
                            // Only the first match of each response counts toward the total; any
                            // further matches are ignored.
                            if (responseItem.matches[0] != null)
                            {
                                List<KeteraResponse.Match> listMatch = responseItem.matches[0].match;
                                if (listMatch != null && listMatch.Count > 0)
                                {
                                    KeteraResponse.Match match = responseItem.matches[0].match[0];
                                    if (match != null)
                                    {
                                        double dListPrice = 0;
                                        double dSalesPrice = 0;
                                        if ((match != null) && (match.field != null))
                                        {
                                            MatchingProduct product = new MatchingProduct();

                                            foreach (KeteraResponse.Field field in match.field)
                                            {
                                                if (field != null)
                                                {
                                                    if (field.field.CompareTo("item_list_price") == 0)
                                                    {
                                                        // Parsed with the invariant culture, so "12.50"
                                                        // reads as 12.5 whatever the user's locale. A
                                                        // non-numeric value throws and abandons the whole
                                                        // update.
                                                        dListPrice = Convert.ToDouble(field.Value, System.Globalization.CultureInfo.InvariantCulture);
                                                    }
                                                    else if (field.field.CompareTo("item_sale_price") == 0)
                                                    {
                                                        dSalesPrice = Convert.ToDouble(field.Value, System.Globalization.CultureInfo.InvariantCulture);
                                                    }
                                                }
                                            }
                                            // A missing price counts as 0, and negative
                                            // differences add nothing. Example: list 12.50 and
                                            // sale 10.00 add 2.50; a second response at 8.00 and
                                            // 7.25 brings the total to 3.25.
                                            dSavings = dSavings + Math.Max(0, dListPrice - dSalesPrice);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // Formatted in the user's culture; under en-US, a total of 3.25 shows as "$3.25".
                savings.strSavings = dSavings.ToString("C", System.Globalization.CultureInfo.CurrentCulture);
           
             WriteSavings(savings);
            }
            catch (Exception e)
            {
                // After an exception the message stays only on this local object and WriteSavings
                // is never reached, so the host receives no update.
                savings.strError = e.Message;
            }
        }

        /// <summary>
        /// Only strSavings is sent; the timestamp and error fields of the object stay here.
        /// </summary>
        private static void WriteSavings(PotentialSavings savings)
        {
            try
            {

                QBPC_ExecuteCmd("UpdateSavings" , savings.strSavings);
            }
            catch(Exception e)
            {
                string strError = e.Message;
            }
        }


        /// <summary>
        /// Parses the item XML and, only when it yields at least one item, runs
        /// QueryRecommendedProducts on a pool thread against the given model. With no items the
        /// model is left exactly as it was, visibility flags included.
        /// </summary>
        public void UpdateRecommendedProducts(string strXML_QBItems, RecommendedProductsViewModel model)
        {
            FromXML convert = new FromXML();
            List<QBItem> qbitems = convert.GetQBItems(strXML_QBItems);
            if(qbitems.Count == 0)
            {
                return;
            }
            DelegateGetRecommendedProducts dmethod = new DelegateGetRecommendedProducts(QueryRecommendedProducts);
            AsyncCallback myCallback = new AsyncCallback(CallbackGetRecommendationsResponse); 
            dmethod.BeginInvoke(qbitems,model,
                new AsyncCallback(CallbackGetRecommendationsResponse), dmethod);
        }

        /// <summary>
        /// EndInvoke finishes the background call and rethrows whatever QueryRecommendedProducts
        /// threw; the exception is caught here and dropped.
        /// </summary>
        private static void CallbackGetRecommendationsResponse(IAsyncResult result)
        {
            try
            {
                DelegateGetRecommendedProducts del = (RESTClientKetera.DelegateGetRecommendedProducts)result.AsyncState;
                del.EndInvoke(result);
            }
            catch (Exception e)
            {
                string message = e.Message;
            }
        }

        /// <summary>
        /// The same parsing step that UpdatePotentialSavings and UpdateRecommendedProducts perform
        /// inline.
        /// </summary>
        private List<QBItem>GetQBItems(string strXML_QBItems)
        {
            FromXML convert = new FromXML();
            List<QBItem> qbitems = convert.GetQBItems(strXML_QBItems);
            return qbitems;
        }

        /// <summary>
        /// Runs on a pool thread and writes straight into the model. It first resets the message
        /// flags, then either queries and fills MatchingProducts or, without a URL, shows the
        /// no-URL message.
        /// </summary>
        public void QueryRecommendedProducts(List<QBItem>qbitems,RecommendedProductsViewModel model)
        {


            List<RecommendedProduct> recommendedProducts = new List<RecommendedProduct>();
            // These resets happen before any network work, so they still hold when a later step
            // throws.
            model.NoRecommendationsFound = Visibility.Hidden;
            model.SeeMore = Visibility.Collapsed;
            model.NoRecommendationsNoURLfound = Visibility.Hidden;
           var client = new RestClient();

            //gather rquired information to be sent to API
            string strURL = null;
            if (GetRecommendedProductsUrl(ref strURL))
            {
                client.BaseUrl = new Uri(strURL);

                var request = new RestRequest();
                request.Method = Method.POST;
                request.AddParameter("Content-Type", "application/xml", ParameterType.HttpHeader);

                StringBuilder strBuffer = new StringBuilder();

                strBuffer.Append("<ss1:QueryRequests xmlns:ss1=\"");
                strBuffer.Append("http://www.reardencommerce.com/SearchService_v1\"");
                strBuffer.Append(" xmlns:xsi=\"");
                strBuffer.Append("http://www.w3.org/2001/XMLSchema-instance\"");
                strBuffer.Append(" xsi:schemaLocation=\"");
                strBuffer.Append("http://www.reardencommerce.com/SearchService_v1");
                strBuffer.Append(" SearchService_v1.xsd\">");
                string strVal = null;
                // Per-item queries are sent only when data sharing is on and a search term is set.
                // The term only gates this choice; the request carries the item names. Otherwise
                // the host's default query is used, and if that lookup fails the wrapper goes out
                // with no Query.
                if (model.IsDataSharing && !String.IsNullOrEmpty(model.SearchTerm))
                {
                    foreach (QBItem item in qbitems)
                    {
                        strBuffer.Append(GetQueryString(item));
                    }
                }
                else
                {
                    if (GetDefaultQueryString(ref strVal))
                    {
                        strBuffer.Append(strVal);
                    }
                }
                strBuffer.Append("</ss1:QueryRequests>");

                request.AddParameter("body", strBuffer.ToString(), ParameterType.RequestBody);

                RestResponse<KeteraResponse.QueryResponses> response;
                // If the reply has no data, reading responses throws. The exception ends the
                // method and is caught in CallbackGetRecommendationsResponse, leaving the flags as
                // they were set above.
                response = (RestResponse<KeteraResponse.QueryResponses>)client.Execute<KeteraResponse.QueryResponses>(request);

                foreach (KeteraResponse.Response responseItem in response.Data.responses)
                {
                    if (responseItem != null)
                    {
                        RecommendedProduct recommendedProduct = new RecommendedProduct();
                        recommendedProduct.matchingProducts = new List<MatchingProduct>();

                        // queryID echoes the Query's queryID, which is the item ID when per-item
                        // queries were sent.
                        recommendedProduct.Id = responseItem.queryID;

                        // Copies timing and match counts from the first summary entry; each nested
                        // list is indexed at 0 directly.
                        if (responseItem.summary != null)
                        {
                            if (responseItem.summary[0] != null)
                            {
                                if (responseItem.summary[0].timing[0] != null)
                                {
                                    recommendedProduct.Summary_timestamp = responseItem.summary[0].timing[0].timestamp;
                                    recommendedProduct.Summary_queryDurationMS = responseItem.summary[0].timing[0].queryDurationMS;
                                }
                                if (responseItem.summary[0].matching[0] != null)
                                {
                                    recommendedProduct.Summary_matchesReturned = responseItem.summary[0].matching[0].matchesReturned;
                                    recommendedProduct.Summary_totalMatches = responseItem.summary[0].matching[0].totalMatches;
                                }
                            }
                        }

                        if (responseItem.matches[0] != null)
                        {
                            if (responseItem.matches[0].match != null)
                            {
                                // Every match in the first matches group becomes a
                                // MatchingProduct. Fields are matched by name, unknown names are
                                // skipped, and a field that is absent leaves its property unset.
                                foreach (KeteraResponse.Match match in responseItem.matches[0].match)
                                {
                                    if ((match != null) && (match.field != null))
                                    {
                                        MatchingProduct product = new MatchingProduct();

                                        foreach (KeteraResponse.Field field in match.field)
                                        {
                                            if (field != null)
                                            {
                                                if (field.field.CompareTo("item_picture") == 0)
                                                {
                                                    product.item_picture = field.Value;
                                                }
                                                else if (field.field.CompareTo("item_title") == 0)
                                                {
                                                    product.item_title = field.Value;
                                                }
                                                else if (field.field.CompareTo("item_id") == 0)
                                                {
                                                    product.item_id = field.Value;
                                                }
                                                else if (field.field.CompareTo("item_supplier_part_number") == 0)
                                                {
                                                    product.item_supplier_part_number = field.Value;
                                                }
                                                else if (field.field.CompareTo("item_list_price") == 0)
                                                {
                                                    product.item_list_price = field.Value;
                                                }
                                                else if (field.field.CompareTo("item_manufacturer") == 0)
                                                {
                                                    product.item_manufacturer = field.Value;
                                                }
                                                else if (field.field.CompareTo("item_description") == 0)
                                                {
                                                    product.item_description = field.Value;
                                                }
                                                else if (field.field.CompareTo("item_manufacturer_part_number") == 0)
                                                {
                                                    product.item_manufacturer_part_number = field.Value;
                                                }
                                                else if (field.field.CompareTo("item_sale_price") == 0)
                                                {
                                                    product.item_sale_price = field.Value;
                                                }
                                            }
                                        }
                                        recommendedProduct.matchingProducts.Add(product);
                                    }
                                }
                            }
                        }

                        // Each view model computes its savings text as it is constructed from the
                        // product.
                        List<MatchingProductViewModel> lstMatchingViewModels = new List<MatchingProductViewModel>();
                        foreach (MatchingProduct mp in recommendedProduct.matchingProducts)
                        {
                            lstMatchingViewModels.Add(new MatchingProductViewModel(mp));
                        }

                        // Replaced once per non-null response, so with several responses only the
                        // last one's products stay on the model.
                        model.MatchingProducts = lstMatchingViewModels;
                    }
                }
            }
            else
            {
                // Reached only when the URL lookup returned false; no request is sent.
                model.NoRecommendationsNoURLfound = Visibility.Visible;
            }
        }

        /// <summary>
        /// Example: ID "3" and Name "Gloves" give a Query with queryID "3" and the keyword profile,
        /// holding a Match on every field with the text Gloves inside Constraints.
        /// </summary>
        private string GetQueryString(QBItem item)
        {
            StringBuilder strQueryString = new StringBuilder();

            strQueryString.Append("<Query queryID=\"");
            strQueryString.Append(item.ID);
            strQueryString.Append("\" profile=\"intuit_qbpc_keyword\">");
            strQueryString.Append("<Constraints>");
            strQueryString.Append("<Match field=\"*\">");
            // An empty name gives an empty Match element, and a null name throws here. Only the
            // name is HTML-encoded; the ID goes into the attribute as it is.
            if (item.Name.Length > 0)
            {
                strQueryString.Append(System.Net.WebUtility.HtmlEncode(item.Name));
            }
            strQueryString.Append("</Match>");
            strQueryString.Append("</Constraints>");
            strQueryString.Append("</Query>");
            return strQueryString.ToString();
        }

        private List<QBItem> ReadQBItems()
        {
            List<QBItem> qbitems = new List<QBItem>();

            QBItem qbitem1 = new QBItem();
            qbitem1.ID = "1";
            qbitem1.Name = "Cleaner 12wr";
            qbitem1.Description = "";
            qbitems.Add(qbitem1);

            QBItem qbitem2 = new QBItem();
            qbitem2.ID = "2";
            qbitem2.Name = "Type";
            qbitem2.Description = "";
            qbitems.Add(qbitem2);

            QBItem qbitem3 = new QBItem();
            qbitem3.ID = "3";
            qbitem3.Name = "Gloves";
            qbitem3.Description = "";
            qbitems.Add(qbitem3);

            QBItem qbitem4 = new QBItem();
            qbitem4.ID = "4";
            qbitem4.Name = "Paint";
            qbitem4.Description = "";
            qbitems.Add(qbitem4);

            QBItem qbitem5 = new QBItem();
            qbitem5.ID = "5";
            qbitem5.Name = "Soap";
            qbitem5.Description = "";
            qbitems.Add(qbitem5);

            return qbitems;
        }
    }
}
