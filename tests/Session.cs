using System;
using System.IO;
using BellControlHost;
using Xunit;

// The plug-in's state is static, as it is in the game, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BellControl.Tests
{
    /// <summary>A run of the host program in a new game folder, with what it printed.</summary>
    internal sealed class Session
    {
        public const string FixedLayout = "FollowEmote = false\nLayoutRevision = 4\n";
        private readonly StringWriter _output = new StringWriter();
        private readonly Game _game;

        public Session(string settings = null)
        {
            Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory().FullName);
            if (settings != null)
            {
                Directory.CreateDirectory("BepInEx/config");
                File.WriteAllText(SettingsPath, "[Appearance]\n" + settings);
            }
            Console.SetOut(_output);
            _game = new Game();
        }

        public static string SettingsPath => "BepInEx/config/dev.stonewards.bellcontrol.cfg";

        public string Run(params string[] commands)
        {
            foreach (string command in commands) _game.Run(command);
            return _output.ToString();
        }
    }
}
