// Connects to the back end, logs in, translates one file one page a part, printing each step.
// Usage: Example <host> <port> <user> <password> <file> <output folder>
using Core.ClientService.Client;
using Core.Model;
using System;
using System.IO;

ClientManager.Init(args[0], int.Parse(args[1]), Path.Combine(Path.GetTempPath(), "BackEndClientExample"));
await ClientManager.ConnectAsync();
var login = await ClientManager.LoginAsync(args[2], args[3], LoginApp.Client);
Console.WriteLine($"Logged in as {login.UserName}");
var result = await ClientManager.MergeTranslateFileAsync(Guid.NewGuid(), false, args[4], args[5], TgtFileTypeForPdfOrImage.Docx,
    LanguageType.Chinese, LanguageType.English, splitPages: 1,
    cb: step => Console.WriteLine($"{step.Step} {step.SubStep} {step.Progress:0.#}%"),
    splitCount: count => Console.WriteLine($"{count} part(s)"));
Console.WriteLine($"Result: {result}");
ClientManager.Close();
