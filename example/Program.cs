// The example: starts the game with the plug-in, prints what it registered, then reads typed
// lines from standard input (see the README).
using System;
using System.IO;
using RoR2;

string gameDir = Path.GetFullPath(args.Length > 0 && !args[0].StartsWith("--") ? args[0] : Path.Combine(Path.GetTempPath(), "DotaHeroGame"));
Host.Start(gameDir, Array.IndexOf(args, "--no-bundle") < 0);
foreach (var line in Host.Describe()) System.Console.WriteLine(line);

string input;
while ((input = System.Console.ReadLine()) != null)
{
    var words = input.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0) continue;
    switch (words[0])
    {
        case "language" when words.Length > 1:
            Language.SetCurrentLanguage(words[1]);
            var survivor = Host.Survivor;
            System.Console.WriteLine("name: " + (survivor ? Language.GetString(survivor.displayNameToken) : "no survivor registered"));
            break;
        default:
            System.Console.WriteLine("unknown command: " + input);
            break;
    }
}
