using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using GameName1;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Xunit;

// Runs under Xvfb, with stubs/ built and on LD_LIBRARY_PATH (see README). One class, so that
// one Game1 and at most one snes9x-x64 stand-in run at a time.
public class Game1Tests : IDisposable
{
    private const string Kana = "あいうえおかきくけこさしすせそたちつてと";
    private Process emulator;

    public Game1Tests()
    {
        Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory().FullName);
    }

    public void Dispose()
    {
        if (emulator != null) { emulator.Kill(); emulator.WaitForExit(); }
    }

    // A table mapping codes 0 to 19 to one kana each, and a ROM whose record N holds code N.
    private void WriteTableAndRom()
    {
        string[] table = new string[Kana.Length];
        byte[] rom = new byte[0x0E0000 + 2 * Kana.Length];
        for (int i = 0; i < Kana.Length; i++)
        {
            table[i] = i.ToString("X") + "=" + Kana[i];
            rom[0x0E0000 + 2 * i] = (byte)i;
            rom[0x0E0000 + 2 * i + 1] = 0xFB;
        }
        File.WriteAllLines("z3jtable.txt", table);
        File.WriteAllBytes("z3j.sfc", rom);
    }

    private void StartEmulator(string rom)
    {
        string dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "stubs", "snes9x-x64")))
            dir = Path.GetDirectoryName(dir);
        emulator = Process.Start(new ProcessStartInfo(Path.Combine(dir, "stubs", "snes9x-x64"), rom)
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        });
    }

    // Writes the bytes into the stand-in's RAM and gives back the byte now at the address.
    private string Poke(string line)
    {
        emulator.StandardInput.WriteLine(line);
        return emulator.StandardOutput.ReadLine();
    }

    private static T Field<T>(Game1 game, string name)
    {
        return (T)typeof(Game1).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(game);
    }

    // Replaces the keys that MonoGame's Keyboard reports as held down.
    private static void HoldKeys(params Keys[] keys)
    {
        typeof(Keyboard).GetMethod("SetKeys", BindingFlags.NonPublic | BindingFlags.Static)
            .Invoke(null, new object[] { new List<Keys>(keys) });
    }

    [Fact]
    public void WithoutEmulatorTheErrorScreenNamesTheProcess()
    {
        using (Game1 game = new Game1())
        {
            game.RunOneFrame();
            Assert.Equal("Error trying to\n  connect to Process:\n  snes9x-x64", Field<string>(game, "errorMessage"));
        }
    }

    [Fact]
    public void WithoutTableOrRomTheErrorScreenNamesThem()
    {
        string rom = Path.GetTempFileName();
        File.WriteAllBytes(rom, new byte[0x0E0000]);
        StartEmulator(rom);
        using (Game1 game = new Game1())
        {
            game.RunOneFrame();
            Assert.Equal("Unable to load text\n  file:  z3jtable.txt\n\nUnable to load ROM\n  file:  z3j.sfc\n\n",
                Field<string>(game, "errorMessage"));
        }
    }

    [Fact]
    public void ReadsAndWritesTheEmulatorMemory()
    {
        WriteTableAndRom();
        StartEmulator("z3j.sfc");
        Poke("1234 34 12");
        using (Game1 game = new Game1())
        {
            game.RunOneFrame();
            Assert.Equal("", Field<string>(game, "errorMessage"));
            Assert.Equal(new Microsoft.Xna.Framework.Rectangle(0, 0, 286, 800), game.GraphicsDevice.Viewport.Bounds);
            Assert.Equal(0x1234, game.GrabData(0x1234, 2));
            Assert.Equal(0xFB03, game.GrabROMData(0x0E0006, 2));

            game.WriteData(new byte[] { 0xAB, 0xCD }, 0x100);
            Assert.Equal("AB", Poke("100"));
            Assert.Equal("00", Poke("101"));
        }
    }

    [Fact]
    public void AnOpenTextBoxShowsItsJapaneseLine()
    {
        WriteTableAndRom();
        StartEmulator("z3j.sfc");
        Poke("1CF0 14 00");
        Poke("10 0E");
        using (Game1 game = new Game1())
        {
            game.RunOneFrame();
            // Line ID 0x14 is record 0x12.
            Assert.Equal("て", Field<string>(game, "jpnLine"));
            Assert.False(Field<bool>(game, "confirmedTextBoxOpen"));
            game.RunOneFrame();
            Assert.True(Field<bool>(game, "confirmedTextBoxOpen"));

            // Holding Down scrolls the line no further than the overlay's height.
            HoldKeys(Keys.Down);
            for (int i = 0; i < 210; i++) game.RunOneFrame();
            HoldKeys();
            Assert.Equal(2000, Field<int>(game, "textOverlayY"));
            RenderTarget2D firstOverlay = Field<RenderTarget2D>(game, "textOverlay");

            Poke("10 07");
            game.RunOneFrame();
            Assert.Equal("", Field<string>(game, "jpnLine"));

            // An ID below 13 keeps the previous record.
            Poke("1CF0 05 00");
            Poke("10 0E");
            game.RunOneFrame();
            Assert.Equal("て", Field<string>(game, "jpnLine"));
            // The new box's overlay replaces the old one, which is disposed.
            Assert.True(firstOverlay.IsDisposed);
        }
    }
}
