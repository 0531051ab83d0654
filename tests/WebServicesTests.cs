/*
 * Drives WebServices.ProcessServiceRequest without a web server. WorkerRequest plays ASP.NET's
 * host: it supplies a POST with a fixed body and collects the response bytes and content type.
 * Serve wraps a request in an HttpContext, dispatches it to the Arithmetic service type and
 * flushes. The tests check that op selects the method, that format picks XML, JSON or JSONP, and
 * that malformed operations or callbacks throw.
 */
using System;
using System.IO;
using System.Text;
using System.Web;
using NORROREX.Web;
using Xunit;

namespace ProofsAndAlgorithms.Tests
{
    public class Arithmetic
    {
        public class Sum
        {
            public int Total { get; set; }
        }

        /// <summary>
        /// Takes the format and the raw body and sums its comma-separated integers, so "2,3,4"
        /// gives 9; int.Parse throws a FormatException on anything that is not a number.
        /// </summary>
        public Sum Add(ParamFormat format, string body)
        {
            Sum sum = new Sum();
            foreach (string n in body.Split(','))
                sum.Total += int.Parse(n);
            return sum;
        }
    }

    public class WebServicesTests
    {
        /// <summary>
        /// The request as ASP.NET's host hands it to HttpContext, with the answer kept.
        /// </summary>
        private class WorkerRequest : HttpWorkerRequest
        {
            private readonly string path, query;
            private readonly byte[] body;
            public readonly MemoryStream Output = new MemoryStream();
            public string ContentType;

            public WorkerRequest(string path, string query, string body)
            {
                this.path = path;
                this.query = query;
                this.body = Encoding.UTF8.GetBytes(body);
            }

            public override string GetUriPath() { return path; }
            public override string GetQueryString() { return query; }
            public override string GetRawUrl() { return path + "?" + query; }
            public override string GetHttpVerbName() { return "POST"; }
            public override string GetHttpVersion() { return "HTTP/1.0"; }
            public override string GetRemoteAddress() { return "127.0.0.1"; }
            public override int GetRemotePort() { return 40000; }
            public override string GetLocalAddress() { return "127.0.0.1"; }
            public override int GetLocalPort() { return 80; }
            public override string GetKnownRequestHeader(int index)
            {
                // Only Content-Length is answered, set to the body's length; every other known
                // header reads as null.
                return index == HeaderContentLength ? body.Length.ToString() : null;
            }
            public override byte[] GetPreloadedEntityBody() { return body; }
            /// <summary>
            /// The whole body is reported as preloaded, so it is read from GetPreloadedEntityBody
            /// alone.
            /// </summary>
            public override bool IsEntireEntityBodyIsPreloaded() { return true; }
            public override void SendStatus(int statusCode, string statusDescription) { }
            public override void SendKnownResponseHeader(int index, string value)
            {
                if (index == HeaderContentType) ContentType = value;
            }
            public override void SendUnknownResponseHeader(string name, string value) { }
            /// <summary>
            /// Response bytes are collected in Output, which Text decodes as UTF-8.
            /// </summary>
            public override void SendResponseFromMemory(byte[] data, int length) { Output.Write(data, 0, length); }
            public override void SendResponseFromFile(string filename, long offset, long length) { }
            public override void SendResponseFromFile(IntPtr handle, long offset, long length) { }
            public override void FlushResponse(bool finalFlush) { }
            public override void EndOfRequest() { }
            public string Text { get { return Encoding.UTF8.GetString(Output.ToArray()); } }
        }

        private static WorkerRequest Serve(string path, string query, string body)
        {
            WorkerRequest wr = new WorkerRequest(path, query, body);
            HttpContext context = new HttpContext(wr);
            WebServices.ProcessServiceRequest(context, "Arithmetic.svc", typeof(Arithmetic));
            // Flush sends the buffered response through the worker request, so Output holds it
            // before the asserts run.
            context.Response.Flush();
            return wr;
        }

        [Fact]
        public void TheOperationAnswersInXmlJsonAndJsonp()
        {
            WorkerRequest xml = Serve("/api/Arithmetic.svc", "op=Add", "2,3,4");
            Assert.Contains("<Total>9</Total>", xml.Text);
            Assert.StartsWith("application/xml", xml.ContentType);

            // The service name is matched regardless of case, and format=json switches the output
            // to JSON.
            WorkerRequest json = Serve("/api/ARITHMETIC.svc", "op=Add&format=json", "1,2");
            Assert.Equal("{\"Total\":3}", json.Text);
            Assert.StartsWith("application/json", json.ContentType);

            // The format value is matched regardless of case, and a callback containing a dot is
            // accepted; the JSON is wrapped in a call to it followed by a semicolon.
            WorkerRequest jsonp = Serve("/api/Arithmetic.svc", "op=Add&format=JSONP&callback=app.done", "5");
            Assert.Equal("app.done({\"Total\":5});", jsonp.Text);
        }

        [Fact]
        public void BadRequestsAreRefusedAndOtherEndpointsLeftAlone()
        {
            Assert.Equal("Invalid operation specified",
                Assert.Throws<ArgumentException>(() => Serve("/api/Arithmetic.svc", "op=Subtract", "1")).Message);
            // A request with no op is refused as well.
            Assert.Throws<ArgumentException>(() => Serve("/api/Arithmetic.svc", "format=json", "1"));
            Assert.Equal("Invalid callback specified",
                Assert.Throws<ArgumentException>(() => Serve("/api/Arithmetic.svc", "op=Add&format=json&callback=alert(1)", "1")).Message);

            // A path for another service is left alone and the response stays empty.
            Assert.Equal("", Serve("/api/Other.svc", "op=Add", "1").Text);
        }
    }
}
