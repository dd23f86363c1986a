// Stand-in for GitHub: the command line over StandIn (see StandIn.cs).
using StandInGitHub;

const string Usage = """
    usage: StandInGitHub write DIR --game-bin GAMEBIN [--installer FILE]
           StandInGitHub serve DIR [--fail-direct CODE]
           StandInGitHub publish DIR
           StandInGitHub push DIR [--patches] [--launcher]
    """;

string? Option(string name) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;

if (args.Length < 2)
{
    Console.Error.WriteLine(Usage);
    return 2;
}

var dir = args[1];
switch (args[0])
{
    case "write" when Option("--game-bin") is { } gameBin:
        StandIn.Write(dir, gameBin, Option("--installer"));
        return 0;
    case "publish":
        StandIn.Publish(dir);
        return 0;
    case "push":
        StandIn.Push(dir, args.Contains("--patches"), args.Contains("--launcher"));
        return 0;
    case "serve":
        using (var served = StandIn.Serve(dir, Option("--fail-direct") is { } code ? int.Parse(code) : null))
        {
            Console.WriteLine("web=" + served.Web);
            Console.WriteLine("https=" + served.Https);
            Console.WriteLine("ca=" + served.CaFile);
            Console.Out.Flush();
            // Until its input closes; input from /dev/null never opens, so then until it is killed.
            if (File.ResolveLinkTarget("/proc/self/fd/0", false)?.FullName == "/dev/null")
                Thread.Sleep(Timeout.Infinite);
            while (Console.In.ReadLine() is not null) { }
        }
        return 0;
    default:
        Console.Error.WriteLine(Usage);
        return 2;
}
