// Stand-in for the hub's request API, which belongs to the hub and is not rebuilt here. It listens
// at the address given as its first argument, accepts a POST to
// /Subscription/User/{user}/ServiceInstance/{instance}/Workflow/{workflow}/Checkout, prints the ids
// and answers 200; it answers 404 to anything else. It starts no workflow.
using System;
using System.Net;
using System.Text.RegularExpressions;

var listener = new HttpListener();
listener.Prefixes.Add(args[0]);
listener.Start();
Console.WriteLine("Request API stand-in listening at " + args[0]);
var checkout = new Regex("^/Subscription/User/(\\d+)/ServiceInstance/(\\d+)/Workflow/(\\d+)/Checkout$");
while (true)
{
    HttpListenerContext context = listener.GetContext();
    Match match = checkout.Match(context.Request.Url.AbsolutePath);
    if (context.Request.HttpMethod == "POST" && match.Success)
    {
        Console.WriteLine("Checkout: user {0}, service instance {1}, workflow {2}", match.Groups[1], match.Groups[2], match.Groups[3]);
        context.Response.StatusCode = 200;
    }
    else
    {
        context.Response.StatusCode = 404;
    }
    context.Response.Close();
}
