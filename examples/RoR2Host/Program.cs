// The host's part for the Slayer survivor: starts the game, then reads commands, one a line, from
// the script file given as argument or from standard input.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using RoR2Host;
using UnityEngine;

// Starts the single game and prints the survivor's details, then runs each input line as one call
// on that game, in order, until input ends or a quit line comes. Commands that act on the Slayer
// (aim, move, hurt, item, teleport) need a spawn line before them.
var game = Game.Instance;
game.Describe();
var input = args.Length > 0 ? new StreamReader(args[0]) : System.Console.In;
// Numbers are read in the invariant culture, so "0.5" means a half whatever the machine's locale.
float F(string text) => float.Parse(text, CultureInfo.InvariantCulture);
string line;
while ((line = input.ReadLine()) != null)
{
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    // Blank lines and comment lines (first word starting with #) are skipped and not echoed.
    if (words.Length == 0 || words[0].StartsWith("#")) continue;
    System.Console.WriteLine("> " + line.Trim());
    switch (words[0])
    {
        case "select": game.Select(); break;
        case "spawn":
            // Reads the word after the named one as an integer. A name that is missing, or has
            // nothing after it, gives 0, so "spawn super 1" spawns with secondary 0, super 1, skin
            // 0.
            int Option(string name) => Array.IndexOf(words, name) is var i and > 0 && i + 1 < words.Length ? int.Parse(words[i + 1]) : 0;
            game.Spawn(Option("secondary"), Option("super"), Option("skin"));
            break;
        case "enemy": game.Enemy(words[1], F(words[2]), F(words[3])); break;
        case "aim": game.Aim(new Vector3(F(words[1]), F(words[2]), F(words[3]))); break;
        case "move": game.Move(new Vector3(F(words[1]), 0f, F(words[2]))); break;
        case "press": game.Press(words[1], words.Length > 2 ? F(words[2]) : 0f); break;
        case "wait": game.Wait(F(words[1])); break;
        case "hurt": game.Hurt(F(words[1])); break;
        case "item": game.Give(words[1], words.Length > 2 ? int.Parse(words[2]) : 1); break;
        case "teleport": game.Teleport(new Vector3(F(words[1]), F(words[2]), F(words[3]))); break;
        case "block": game.Block(new Vector3(F(words[1]), F(words[2]), F(words[3])), new Vector3(F(words[4]), F(words[5]), F(words[6]))); break;
        case "status": game.Status(); break;
        case "reset": game.Reset(); break;
        case "quit": Application.Quit(); return;
        default: System.Console.WriteLine($"unknown command: {words[0]}"); break;
    }
}
Application.Quit();
