// The host's part: starts the scene and reads typed commands until `quit` or Application.Quit.
using System;
using UnityEngine;

public static class Program
{
    public static void Main()
    {
        Console.OutputEncoding = System.Text.Encoding.UTF8;
        var scene = new CurlingScene();
        bool quit = false;
        Application.quitting += () => quit = true;
        Console.WriteLine("commands: click NAME | set NAME VALUE | press ACTION | hold ACTION X Y | drag DX DY | wait SECONDS | show | quit");
        string line;
        while (!quit && (line = Console.ReadLine()) != null && line.Trim() != "quit")
        {
            string output = scene.Run(line);
            if (output.Length > 0) Console.WriteLine(output);
        }
    }
}
