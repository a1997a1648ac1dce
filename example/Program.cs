// Loads HelmetAvatars as BepInEx does, plays one round of the game for about 1.5 s, prints what
// the plug-in made for each player and the Masked, then quits and prints what is left.
using System;
using System.Collections.Generic;
using System.Linq;
using HelmetAvatars.Example;
using UnityEngine;

const string Usage = "usage: dotnet run --project example -- STEAMID:WxH [STEAMID:WxH ...] [--masked SLOT] [--mirage on|off] [--shaders unlit|lit|none] [--first-person]";
List<(ulong, int, int)> players = new();
int? maskedSlot = null;
bool? mirage = null;
string shaders = "unlit";
bool firstPerson = false;
try
{
    // Options that take a value read args[++i]. If such an option comes last it has no value, and
    // the IndexOutOfRangeException lands in the catch below like any bad value.
    for (int i = 0; i < args.Length; i++)
    {
        switch (args[i])
        {
            case "--masked": maskedSlot = int.Parse(args[++i]); break;
            case "--mirage": mirage = args[++i] switch { "on" => true, "off" => false, _ => throw new FormatException() }; break;
            case "--shaders": shaders = args[++i] is "unlit" or "lit" or "none" ? args[i] : throw new FormatException(); break;
            case "--first-person": firstPerson = true; break;
            default:
                // A player is STEAMID:WxH split on ':' and 'x', so 123:64x32 gives 123, 64 and 32.
                // A size of 0 passes, but a negative one is refused.
                string[] parts = args[i].Split(':', 'x');
                if (parts.Length != 3) throw new FormatException();
                (ulong steamId, int width, int height) = (ulong.Parse(parts[0]), int.Parse(parts[1]), int.Parse(parts[2]));
                if (width < 0 || height < 0) throw new FormatException();
                players.Add((steamId, width, height));
                break;
        }
    }
    // With no --masked, maskedSlot is null and both slot comparisons are false.
    if (players.Count == 0 || maskedSlot < 0 || maskedSlot >= players.Count) throw new FormatException();
}
catch (Exception)
{
    // Every parse failure ends here, with the usage on stderr and exit code 2.
    Console.Error.WriteLine(Usage);
    return 2;
}

Host host = new(players.ToArray(), shaders, mirage);
// The camera is set before the Masked spawns and before any frame runs.
if (firstPerson) host.Round.activeCamera = host.Round.localPlayerController.gameplayCamera;
if (maskedSlot is int slot) host.SpawnMasked(slot);
host.Run(1.5);

List<(Component Owner, string Label)> owners = host.Round.allPlayerScripts.Select((player, i) => ((Component)player, $"slot {i}")).ToList();
if (host.Masked != null) owners.Add((host.Masked, "Masked"));
// Mesh and material keep what the last plate found had, and stay null when no plate exists.
Mesh mesh = null;
Material material = null;
foreach ((Component owner, string label) in owners)
{
    GameObject plate = Host.Plate(owner);
    if (plate == null)
    {
        Console.WriteLine($"{label}: no plate");
        continue;
    }
    mesh = plate.GetComponent<MeshFilter>().sharedMesh;
    material = plate.GetComponent<MeshRenderer>().sharedMaterial;
    Texture2D texture = Host.PlateTexture(plate);
    Console.WriteLine($"{label}: plate attached, {(plate.activeSelf ? "active" : "inactive")}, layer {plate.layer}, position {plate.transform.localPosition}, scale {plate.transform.localScale}, texture {texture.width}x{texture.height}");
}

Application.Quit();
// "is null" tests the reference, while == uses UnityEngine.Object's operator, under which a
// destroyed object equals null. This keeps the three answers apart.
string State(UnityEngine.Object made) => made is null ? "never made" : made == null ? "destroyed" : "left";
// Quit runs the quitting handlers and returns, so the program goes on to count the plates that
// Plate still finds.
Console.WriteLine($"after Quit: {owners.Count(item => Host.Plate(item.Owner) != null)} plates left, mesh {State(mesh)}, material {State(material)}");
return 0;
