using System;
using System.Web;
using System.IO;
using System.Reflection;
using System.Xml.Serialization;
using System.Web.Script.Serialization;
using System.Text.RegularExpressions;
using NORROREX.Library;

namespace NORROREX.Web
{
    /// <summary>
    /// Utility functions that can be used to create service-enabled HTTP handlers
    /// </summary>
    public static class WebServices
    {
        /// <summary>
        /// Processes an entry HTTP request for a service, and dispatches the request to a service class
        /// </summary>
        /// <param name="context">HTTPContext as determined by the handler</param>
        /// <param name="endpointName">Endpoint of the service to connect to</param>
        /// <param name="service">Type of the service to connect to (e.g., typeof(MyData))</param>
        /// <example>
        /// WebServices.ProcessServiceRequest(context, "EmailServices.svc", typeof(EmailDelivery));
        /// </example>
        public static void ProcessServiceRequest(
            HttpContext context,
            string endpointName,
            Type service
            )
        {
            // Case-insensitive suffix match on the path; requests for other endpoints fall through
            // with no response written.
            if (context.Request.Url.AbsolutePath.ToLower().EndsWith(endpointName.ToLower()))
            {
                string opName = context.Request.QueryString["op"];
                // GetMethod finds only public methods matching the exact, case-sensitive name, and
                // throws if the name is overloaded.
                if (string.IsNullOrEmpty(opName) || service.GetMethod(opName) == null)
                    throw new ArgumentException("Invalid operation specified");

                object resultObj = null;

                // The service type needs a public parameterless constructor; a new instance serves
                // each request.
                object serviceInst = Activator.CreateInstance(service);
                string s;
                using (StreamReader sr = new StreamReader(context.Request.InputStream))
                {
                    s = sr.ReadToEnd();
                }
                ParamFormat pf = ParamFormat.XML;
                // A missing format or "xml" gives XML; any value starting with "json" gives JSON;
                // any other value falls back to the XML default set above.
                if (string.IsNullOrEmpty(context.Request.QueryString["format"]) || context.Request.QueryString["format"].ToLower().Equals("xml"))
                    pf = ParamFormat.XML;
                else if (context.Request.QueryString["format"].ToLower().StartsWith("json"))
                    pf = ParamFormat.JSON;

                // Every operation must take (ParamFormat, string) and receives the raw request
                // body with the chosen format; a method with another signature makes Invoke throw.
                resultObj = service.GetMethod(opName).Invoke(serviceInst, new object[] { pf, s });

                if (pf == ParamFormat.XML)
                {
                    context.Response.ContentType = "application/xml";
                    Persist.ToXML(context.Response.OutputStream, resultObj);
                }
                else if (pf == ParamFormat.JSON)
                {
                    string callback = context.Request.QueryString["callback"];
                    // Checked before any output is written, so a bad callback fails without a
                    // partial JSON body.
                    if (!string.IsNullOrEmpty(callback) && !IsValidCallbackName(callback))
                        throw new ArgumentException("Invalid callback specified");
                    context.Response.ContentType = "application/json";
                    using (StreamWriter sw = new StreamWriter(context.Response.OutputStream))
                    {
                        JavaScriptSerializer ser = new JavaScriptSerializer();
                        if (!string.IsNullOrEmpty(callback))
                            sw.Write("{0}(", callback);
                        sw.Write(ser.Serialize(resultObj));
                        if (!string.IsNullOrEmpty(callback))
                            sw.Write(");");
                    }
                }
                // Ends the response so nothing the pipeline adds later follows the serialized
                // result.
                context.Response.End();
            }
        }

        /// <summary>
        /// Accepts only dotted JavaScript identifiers, e.g. "cb" or "app.handlers.done", so the
        /// callback written before "(" cannot inject other script.
        /// </summary>
        private static bool IsValidCallbackName(string name)
        {
            return Regex.IsMatch(name, @"^[A-Za-z_$][A-Za-z0-9_$]*(\.[A-Za-z_$][A-Za-z0-9_$]*)*$");
        }
    }

    /// <summary>
    /// The parameter format used to serialize object to string to be returned to service caller
    /// </summary>
    public enum ParamFormat
    {
        XML,
        JSON
    }


}
