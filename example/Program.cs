// The example: starts the game with the plug-in, prints what it registered, then reads typed
// lines from standard input (see the README).
using System;
using System.Globalization;
using System.IO;
using LookingGlass.ItemStatsNameSpace;
using RoR2;

// The game folder is the first argument unless that argument starts with "--". Otherwise it is a
// DotaHeroGame folder in the temp directory.
string gameDir = Path.GetFullPath(args.Length > 0 && !args[0].StartsWith("--") ? args[0] : Path.Combine(Path.GetTempPath(), "DotaHeroGame"));
// Each flag turns off one file: --no-bundle leaves out the asset bundle and --no-lookingglass
// leaves out the tooltip mod. Start also deletes any copy left by an earlier run.
Host.Start(gameDir, Array.IndexOf(args, "--no-bundle") < 0, Array.IndexOf(args, "--no-lookingglass") < 0);
foreach (var line in Host.Describe()) System.Console.WriteLine(line);

string input;
// Reads lines until standard input ends, at which point ReadLine returns null.
while ((input = System.Console.ReadLine()) != null)
{
    var words = input.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0) continue;
    // The three commands that dereference Survivor are refused here when nothing is registered.
    if (!Host.Survivor && words[0] is "loadout" or "display" or "spawn") { System.Console.WriteLine("no survivor registered"); continue; }
    try
    {
        switch (words[0])
        {
            // When a command has too few words, its when guard fails and it falls through to
            // default as an unknown command.
            case "language" when words.Length > 1:
                Language.SetCurrentLanguage(words[1]);
                var survivor = Host.Survivor;
                System.Console.WriteLine("name: " + (survivor ? Language.GetString(survivor.displayNameToken) : "no survivor registered"));
                break;
            case "loadout" when words.Length > 2:
                // Everything after the slot is joined back with single spaces, so multi-word skill
                // names work.
                System.Console.WriteLine(Host.Choose(words[1], string.Join(" ", words, 2, words.Length - 2)));
                break;
            case "skin" when words.Length > 1:
                // uint.Parse throws FormatException for text and OverflowException for values such
                // as -1. Both are caught below.
                Host.Skin = uint.Parse(words[1]);
                System.Console.WriteLine("skin " + Host.Skin);
                break;
            case "display" when words.Length > 1:
                System.Console.WriteLine("display skin " + words[1] + ": " + Host.ShowDisplay(int.Parse(words[1])) + " visual active");
                break;
            case "spawn":
                System.Console.WriteLine("spawned " + Host.Spawn().name);
                break;
            case "enemy" when words.Length > 1:
                // Uses the invariant culture, so "2.5" parses the same whatever the system locale.
                var monster = Host.Enemy(float.Parse(words[1], CultureInfo.InvariantCulture), words.Length > 2 ? float.Parse(words[2], CultureInfo.InvariantCulture) : 0f);
                System.Console.WriteLine("enemy " + monster.name + " at " + words[1] + " m");
                break;
            case "press" when words.Length > 1:
                // A press is a hold of 0 seconds, which Hold stretches to one fixed step.
                Host.Hold(words[1], 0f);
                break;
            case "hold" when words.Length > 2:
                Host.Hold(words[1], float.Parse(words[2], CultureInfo.InvariantCulture));
                break;
            case "wait" when words.Length > 1:
                Host.Wait(float.Parse(words[1], CultureInfo.InvariantCulture));
                break;
            case "status":
                foreach (var line in Host.Status()) System.Console.WriteLine(line);
                break;
            case "notes":
                if (ProcCoefficientData.skills.Count == 0) System.Console.WriteLine("no tooltip notes");
                // Each skill's proc value is printed together with its additional note, if there
                // is one, with newlines in the note shown as " | ".
                foreach (var (name, proc) in ProcCoefficientData.skills)
                    System.Console.WriteLine(name + ": proc " + proc.ToString(CultureInfo.InvariantCulture)
                        + (ProcCoefficientData.skillsAdditional.TryGetValue(name, out var note) ? note.Replace("\n", " | ") : ""));
                break;
            default:
                System.Console.WriteLine("unknown command: " + input);
                break;
        }
    }
    catch (Exception e) when (e is FormatException || e is OverflowException || e is ArgumentException)
    {
        System.Console.WriteLine(input + ": " + e.Message);
    }
}
