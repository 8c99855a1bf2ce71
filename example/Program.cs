/*
 * Registers the scene builders, then runs the player with the command-line arguments.
 */
using UnityEngine;

class Program
{
    static void Main(string[] args)
    {
        GameScenes.Register();
        Player.Run(args);
    }
}
