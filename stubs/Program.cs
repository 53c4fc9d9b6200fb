// Stand-in for Clockify, Azure DevOps and Microsoft sign-in, which can't be reached from here.
//   dotnet run --project stubs --urls http://127.0.0.1:5099   serves the Clockify and Azure DevOps stand-ins
//   dotnet run --project stubs -- sign-in                      stores a signed-in Microsoft session for the app
using ClockifyTimer.Stubs;

if (args.FirstOrDefault() == "sign-in")
{
    Console.WriteLine(SignIn.Run(args.Skip(1).FirstOrDefault() ?? "stub-key-alex"));
    return;
}

StubServer.Build(args).Run();
