<%@ WebHandler Language="C#" Class="TextServiceHandler" %>

using System;
using System.Web;
using NORROREX.Web;

public class TextStats
{
    public int Words { get; set; }
    public int Characters { get; set; }
}

public class TextService
{
    public TextStats Count(ParamFormat format, string body)
    {
        TextStats stats = new TextStats();
        stats.Words = body.Split(new char[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Length;
        stats.Characters = body.Length;
        return stats;
    }
}

public class TextServiceHandler : IHttpHandler
{
    public void ProcessRequest(HttpContext context)
    {
        WebServices.ProcessServiceRequest(context, "TextService.ashx", typeof(TextService));
    }

    public bool IsReusable
    {
        get { return true; }
    }
}
