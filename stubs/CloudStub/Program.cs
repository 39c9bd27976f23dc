// Starts the cloud stand-in on http://127.0.0.1:5080 (or --urls), or with "phone FILE..." sends files
// to this computer's receiver as a phone does.
using CloudStub;

if (args.FirstOrDefault() == "phone")
    return await Phone.Run(args[1..]);

var url = args.SkipWhile(a => a != "--urls").Skip(1).FirstOrDefault() ?? "http://127.0.0.1:5080";
var cloud = new Cloud { Base = new Uri(url.TrimEnd('/') + "/") };
var app = Cloud.Build(cloud, url);
Console.WriteLine($"Облако-стенд: {url}, вход {Cloud.SeedEmail} / {Cloud.SeedPassword}");
await app.RunAsync();
return 0;
