using System;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// The host's part: loads the scene "Main" and runs frames, so that the game plays its level (campaign by default).
/// Usage: dotnet run --project example [-- frames]; the game's log goes to the console.
/// </summary>
public static class Program
{
    // 30 frames are one second: five minutes
    private const int DefaultFrames = 30 * 60 * 5;

    public static int Main(string[] args)
    {
        var frames = args.Length > 0 ? int.Parse(args[0]) : DefaultFrames;
        SceneManager.LoadScene("Main");
        try
        {
            for (var i = 0; i < frames; i++)
            {
                Engine.RunFrame();
            }
        }
        catch (Exception e)
        {
            Console.Error.WriteLine(e);
            return 1;
        }
        return 0;
    }
}
