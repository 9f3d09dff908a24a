// Starts the learning portal stand-in (see Portal.cs) on the address given, e.g. http://127.0.0.1:8080/
using System;
using System.Threading;
using LearningPortal;

var prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:8080/";
using var portal = new Portal(AppContext.BaseDirectory);
portal.Start(prefix);
Console.WriteLine($"Learning portal stand-in on {prefix} - set LEARNING_PORTAL_URL={prefix.TrimEnd('/')}");
Thread.Sleep(Timeout.Infinite);
