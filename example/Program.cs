// The host's part: builds the game's scene through the stand-ins, loads the mod the way MelonLoader
// does, then plays the game events typed on standard input, one command a line.
using System.Globalization;
using System.Reflection;
using Il2CppContent.Host;
using Il2CppContent.Scripts.Data_Management.Perks.Gears;
using Il2CppContent.Scripts.Data_Management.Pickups;
using Il2CppContent.UI.Menus.Defeat.Scripts;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

// Builds the scene, loads the mod's assembly, then reads standard input one line at a time and
// turns each command into a call on that one scene or on the host. A malformed command only prints
// its error and the loop goes on. The host is stopped either by quit or at the end of input.
MelonDebug.Enabled = args.Contains("--melonloader.debug");
var scene = GameScene.Build();
MelonHost.Load(Assembly.Load("SwarmKit.MenuFx"));
Console.WriteLine("Commands: run, levelup RARITY…, glitch N, chest MAXPANSUNS, close, pickup BEHAVIOUR [SECONDS], coop ID,");
Console.WriteLine("  rpc BEHAVIOUR ID, active BEHAVIOUR on|off, keys KEY…, end victory|defeat|surrender, pause on|off, wait SECONDS, show, quit");

// Console.ReadLine gives null at the end of input, which ends the loop and falls through to the
// Quit after it.
while (Console.ReadLine() is { } line)
{
    // RemoveEmptyEntries means runs of spaces yield no empty words, and a blank line yields zero
    // words and is skipped.
    string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0) continue;
    // The range is empty for a one-word command, so Single() or rest[0] then throws and the catch
    // below reports it.
    string[] rest = words[1..];
    try
    {
        switch (words[0].ToLowerInvariant())
        {
            case "run": scene.StartRun(); break;
            // The word bonus becomes a null rarity, which is a bonus card; for example "levelup
            // rare bonus" deals a Rare gear card and then a bonus card.
            case "levelup": scene.ShowLevelUp(rest.Select(r => r == "bonus" ? (GearSo.Rarity?)null : Parse<GearSo.Rarity>(r)).ToArray()); break;
            case "glitch": scene.ShowGlitch(int.Parse(rest.Single())); break;
            case "chest": scene.OpenChest(int.Parse(rest.Single())); break;
            case "close": scene.CloseMenus(); break;
            // The seconds are optional; passing null lets GiveItem use the item's own duration.
            case "pickup": scene.GiveItem(Parse<ItemSo.ItemBehaviour>(rest[0]), rest.Length > 1 ? Number(rest[1]) : null); break;
            case "coop": scene.JoinCoop(uint.Parse(rest.Single())); break;
            case "rpc": scene.ReceiveItemRpc(Parse<ItemSo.ItemBehaviour>(rest[0]), uint.Parse(rest[1])); break;
            // This command needs a coop run first; without one, the ?? throw raises an
            // InvalidOperationException that the catch below reports.
            case "active":
                (scene.LocalCoop ?? throw new InvalidOperationException("not a coop run: type coop ID first"))
                    .SetItemActive(Parse<ItemSo.ItemBehaviour>(rest[0]), OnOff(rest[1]));
                break;
            case "keys": scene.PressKeys(rest.Select(Parse<KeyCode>).ToArray()); break;
            case "end": scene.EndRun(Parse<EndGameMenuController.EndMode>(rest.Single())); break;
            case "pause": Time.timeScale = OnOff(rest.Single()) ? 0f : 1f; break;
            case "wait": scene.Wait(Number(rest.Single())); break;
            case "show": Show(); break;
            // Returning leaves the top-level program, so the Quit after the loop runs only at the
            // end of input.
            case "quit": MelonHost.Quit(); return;
            default: Console.WriteLine($"? unknown command « {words[0]} »"); break;
        }
    }
    catch (Exception e) when (e is FormatException or ArgumentException or IndexOutOfRangeException
                                  or InvalidOperationException or OverflowException)
    {
        Console.WriteLine($"? {line}: {e.Message}");
    }
}
MelonHost.Quit();

// Enum.TryParse accepts names in any case but also plain numbers, so the int check rejects
// numbers: "epic" gives Rarity.Epic, while "3" throws a FormatException that lists the names.
static T Parse<T>(string word) where T : struct, Enum =>
    Enum.TryParse(word, true, out T value) && !int.TryParse(word, out _) ? value
        : throw new FormatException($"« {word} » is not one of {string.Join(", ", Enum.GetNames<T>())}");

// The invariant culture reads "1.5" as one and a half whatever the machine's locale.
static float Number(string word) => float.Parse(word, CultureInfo.InvariantCulture);

// The match is case-sensitive, so "ON" throws.
static bool OnOff(string word) => word switch
{
    "on" => true,
    "off" => false,
    _ => throw new FormatException($"« {word} » is not on or off")
};

// Prints each effect layer with its place in the canvas and its pieces on screen, then the menus' particles.
static void Show()
{
    // Passing true includes inactive objects, so hidden layers are listed too; layers are matched
    // by the prefix of their name.
    var layers = Object.FindObjectsOfType<Transform>(true).Where(t => t.name.StartsWith("SwarmKit.MenuFx")).ToArray();
    if (layers.Length == 0) Console.WriteLine("no effect layer");
    foreach (Transform layer in layers)
    {
        Transform parent = layer.parent;
        // The sibling index is shown from 1: a layer at index 2 under a parent with 5 children
        // prints "3 of 5".
        string where = parent == null ? "at the root" : $"under {parent.name}, {layer.GetSiblingIndex() + 1} of {parent.childCount}";
        Console.WriteLine($"layer {layer.name} {where}{(layer.gameObject.activeInHierarchy ? "" : " (hidden)")}");
        // Disabled graphics and the layer's own graphic are left out, and pieces are then grouped
        // by name.
        var pieces = layer.GetComponentsInChildren<Graphic>().Where(g => g.enabled && g.transform != layer);
        foreach (var group in pieces.GroupBy(g => g.name))
        {
            // Each piece's size is the larger side of its rect, and the group prints the smallest
            // and largest of these.
            var sizes = group.Select(g => g.rectTransform.rect.size).Select(s => Mathf.Max(s.x, s.y)).ToArray();
            // At most four distinct colours are printed and the rest are only counted: six colours
            // print four and "(+2)".
            var colours = group.Select(g => Hex(Tint(g))).Distinct().ToArray();
            Console.WriteLine($"  {group.Key} ×{group.Count()}, size {sizes.Min():0}-{sizes.Max():0}, colours "
                + string.Join(" ", colours.Take(4)) + (colours.Length > 4 ? $" (+{colours.Length - 4})" : ""));
        }
    }
    foreach (var particles in Object.FindObjectsOfType<ParticleSystem>())
        Console.WriteLine($"particles {particles.transform.parent.name}: {particles.particleCount} (cap {particles.main.maxParticles})");
}

// The colour a piece shows: its own colour times the average of its sprite's opaque pixels (a cube carries its tint there).
static Color Tint(Graphic graphic)
{
    // A graphic that is not an Image, or an Image without a sprite, reports its own colour.
    if (graphic is not Image { sprite: { } sprite }) return graphic.color;
    Texture2D texture = sprite.texture;
    // Every pixel is read row by row, with index i at x = i % width and y = i / width, and only
    // pixels with alpha above 0.5 are kept.
    var opaque = Enumerable.Range(0, texture.width * texture.height)
        .Select(i => texture.GetPixel(i % texture.width, i / texture.width)).Where(p => p.a > 0.5f).ToArray();
    // A sprite with no such pixel falls back to the graphic's own colour.
    if (opaque.Length == 0) return graphic.color;
    Color c = graphic.color;
    // Alpha is dropped here, which Hex ignores anyway.
    return new Color(c.r * opaque.Average(p => p.r), c.g * opaque.Average(p => p.g), c.b * opaque.Average(p => p.b));
}

// Each channel is clamped to 0..1 and scaled to 0..255, so (1, 0, 0.2) becomes 255, 0, 51 and
// prints "#FF0033".
static string Hex(Color c) => "#" + string.Concat(new[] { c.r, c.g, c.b }.Select(v => Mathf.RoundToInt(Mathf.Clamp01(v) * 255f).ToString("X2")));
