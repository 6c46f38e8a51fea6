// The start: the host's part played on the stand-in. BepInEx loads the plugin, the game registers
// its graphics folder and shows a club details card; frames go by for a few seconds of game time,
// then what each of the card's three kit pictures shows is printed.
using System.Text.RegularExpressions;

var host = new Host(args.Length > 0 ? Path.GetFullPath(args[0]) : null);
// The card shows the first club the folder's kits declare; where it has none, one club's kits
// are written, so that a first run shows something.
var declared = Directory.EnumerateFiles(host.Graphics, "config.xml", SearchOption.AllDirectories)
    .Select(f => Regex.Match(File.ReadAllText(f), @"team/(\d+)/kit_textures")).FirstOrDefault(m => m.Success);
var club = declared != null ? long.Parse(declared.Groups[1].Value) : 1234;
if (declared == null)
    host.WriteKits("example kits", club, "home", "away", "third");
host.Load();
var (_, _, pictures) = host.ShowCard(club);
Host.Frames(8f);

Console.WriteLine();
for (var i = 0; i < pictures.Count; i++)
    Console.WriteLine($"{Host.Slots[i]}: {Host.Shows(pictures[i])}");
