/*
 * Attaches to a running emulator process, reads bytes from its memory each frame to tell when a
 * dialogue box is open, and shows the matching line from a ROM file on disk in a scrollable side
 * panel. The constructor finds the process. LoadContent opens a handle, reads three base
 * addresses, loads the character table and builds the list of line offsets from the ROM file.
 * Update polls RAM and builds a new overlay when a box opens, and Draw shows that overlay. A
 * non-empty errorMessage stops all of this and switches Draw to an error screen.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;

namespace GameName1
{
    /// <summary>
    /// This is the main type for your game
    /// </summary>
    public class Game1 : Microsoft.Xna.Framework.Game
    {

        /// <summary>
        /// The handle comes back as an int and is passed as an int to the read and write calls
        /// below.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern int OpenProcess(uint dwDesiredAccess, bool bInheritHandle, int dwProcessId);

        [DllImport("kernel32.dll")]
        public static extern bool ReadProcessMemory(int hProcess, IntPtr lpBaseAddress, byte[] buffer, int size, int lpNumberOfBytesRead);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool WriteProcessMemory(int hProcess, IntPtr lpBaseAddress, byte[] lpBuffer, int dwSize, ref int lpNumberOfBytesWritten);

        private GraphicsDeviceManager graphics;
        private SpriteBatch spriteBatch;

        private Texture2D image;
        private Texture2D sidePanel;
        private Texture2D smallSquare;
        private SpriteFont font;
        private SpriteFont tinyFont;
        /// <summary>
        /// Base address inside the emulator process, read in LoadContent. GrabData adds its offsets
        /// to it.
        /// </summary>
        private long pcRamAddress;
        private long pcRomAddress;
        private long pcVramAddress;
        /// <summary>
        /// Opened only when the constructor found the process. Otherwise it stays 0 and no memory
        /// is read.
        /// </summary>
        private int processHandle;

        /// <summary>
        /// LoadContent uses element 0 only after the constructor has checked that exactly one
        /// process matched.
        /// </summary>
        private Process[] emulatorProcesses;
        private uint PROCESS_ALL_ACCESS;

        private IntPtr pcRamPointer;
        private IntPtr pcRomPointer;
        private IntPtr pcVramPointer;
        private int processSize = 0;

        private string tableFileName = "z3jtable.txt";
        private string romFileName = "z3j.sfc";

        /// <summary>
        /// Set each frame from RAM. lastTextBoxOpen holds the previous frame's value, and the two
        /// are compared to find when a box opens or closes.
        /// </summary>
        private bool textBoxOpen = false;
        private bool lastTextBoxOpen = false;
        /// <summary>
        /// True only when the box is open on two frames in a row. Draw shows the overlay only then,
        /// so it never uses an overlay from an earlier frame.
        /// </summary>
        private bool confirmedTextBoxOpen = false;
        /// <summary>
        /// Byte offset into the ROM file. If lineID falls outside the list, it keeps its previous
        /// value, or 0 at first.
        /// </summary>
        private long jTextStart = 0;
        private int lineID = 0;
        private string jpnLine = "";

        private SpriteFont jpnFont;

        private FileStream z3File;
        private TableReader table;

        RenderTarget2D textOverlay;

        /// <summary>
        /// An empty string means no error. Each failure appends its own text, so several errors can
        /// be shown at once.
        /// </summary>
        private string errorMessage = "";

        #region Memory Flags into ROM Management

        private uint DELETE = 0x00010000;
        private uint READ_CONTROL = 0x00020000;
        private uint WRITE_DAC = 0x00040000;
        private uint WRITE_OWNER = 0x00080000;
        private uint SYNCHRONIZE = 0x00100000;

        private uint END = 0xFFF;

        private int mode = 0;
        private int lastMode = 0;

        /// <summary>
        /// Filled by CreateSFCPointerList and indexed by lineID - 2 in Update.
        /// </summary>
        private List<long> jpnPointerList = new List<long>();

        #endregion


        private KeyboardState lastKeyboard;
  

        private GamePadState lastGamepad;



        /// <summary>
        /// Scroll offset in pixels into the overlay. It ranges from 0 to the overlay's height and
        /// is reset for each new box.
        /// </summary>
        private int textOverlayY = 0;

        public Game1()
        {
            graphics = new GraphicsDeviceManager(this);
            graphics.PreferredBackBufferWidth = 286;
            graphics.PreferredBackBufferHeight = 800;
            Content.RootDirectory = "Content";
            lastKeyboard = Keyboard.GetState();
            lastGamepad = GamePad.GetState(PlayerIndex.One);
            PROCESS_ALL_ACCESS = DELETE | READ_CONTROL | WRITE_DAC | WRITE_OWNER | SYNCHRONIZE | END;
            emulatorProcesses = Process.GetProcessesByName("snes9x-x64");
            // Both zero matches and several matches count as errors, because LoadContent attaches
            // to a single process.
            if (emulatorProcesses.Length != 1)
            {
                errorMessage += "Error trying to\n  connect to Process:\n  snes9x-x64";
            }
        }

        protected override void Initialize()
        {
            base.Initialize();
              
        }

        protected override void LoadContent()
        {
            spriteBatch = new SpriteBatch(GraphicsDevice);

            font = Content.Load<SpriteFont>("SpriteFont3");
            jpnFont = Content.Load<SpriteFont>("SpriteFont4");
            tinyFont = Content.Load<SpriteFont>("SpriteFont2");

            sidePanel = Content.Load<Texture2D>("sidepanel");
            smallSquare = Content.Load<Texture2D>("square");

            byte[] pBytes;
            // Runs only if the constructor set no error, so a missing process skips the handle and
            // file loading.
            if (errorMessage == "")
            {
                processHandle = OpenProcess(PROCESS_ALL_ACCESS, false, emulatorProcesses[0].Id);
                processSize = 1;

                // Each of these three fixed addresses in the emulator process holds a pointer to
                // one of its memory copies. All 8 bytes are read and kept as a long, and
                // GrabData, GrabROMData and GrabVRAMData add their offsets to that long.
                pcRamPointer = new IntPtr(0x140405EC8);
                pBytes = ReadMemory(pcRamPointer, 8, this.processHandle);
                pcRamAddress = BitConverter.ToInt64(pBytes, 0);

                pcRomPointer = new IntPtr(0x140405ED0);
                pBytes = ReadMemory(pcRomPointer, 8, this.processHandle);
                pcRomAddress = BitConverter.ToInt64(pBytes, 0);

                pcVramPointer = new IntPtr(0x140405EE0);
                pBytes = ReadMemory(pcVramPointer, 8, this.processHandle);
                pcVramAddress = BitConverter.ToInt64(pBytes, 0);



                if (System.IO.File.Exists(tableFileName))
                {
                    table = new TableReader(tableFileName);
                }
                else
                {
                    // A missing table sets errorMessage. Update then never reaches table.GetLine
                    // while table is null.
                    errorMessage += "Unable to load text\n  file:  " + tableFileName + "\n\n";
                }


                if (System.IO.File.Exists(romFileName))
                {
                    // The stream stays open for the life of the game. GetLine seeks it for each
                    // box, and UnloadContent closes it.
                    z3File = new FileStream(romFileName, FileMode.Open);

                    // This must finish before Update indexes jpnPointerList.
                    CreateSFCPointerList(z3File);
                }
                else
                {
                    errorMessage += "Unable to load ROM\n  file:  " + romFileName + "\n\n";
                }
            }
        }

        protected override void UnloadContent()
        {
            Content.Unload();
            // z3File is null if the ROM file was missing or the process was not found.
            if (z3File != null) { z3File.Close(); }
        }

        protected override void Update(GameTime gameTime)
        {
            KeyboardState currentKeyboard = Keyboard.GetState();

            if (errorMessage == "")
            {

              
                // mode and textByte are single bytes read from RAM offsets 0x10 and 0x11.
                mode = GrabData(0x10, 1);
                int textByte = GrabData(0x11, 1);
                

                textBoxOpen = false;
        
                // A box counts as open only for the listed pairs. For example, mode 0x0E with
                // textByte 0x02 opens it, while mode 0x0E with textByte 0x01 does not and clears
                // jpnLine.
                if (((mode == 0x0E || mode == 0x14 || mode == 0x15 || mode == 0x19)) && (textByte == 0x00 || textByte == 0x02 || textByte == 0x07))
                {
                    textBoxOpen = true;
                }
                else
                {
                    jpnLine = "";
                }

                // A change of mode clears the text even while the box stays open.
                if (lastMode != mode)
                {
                    jpnLine = "";
                }
       
                confirmedTextBoxOpen = false;

                // A fresh press of the right stick, Left or Right forces the box closed for one
                // frame. On the next frame the box opens again, so the line is read again and the
                // scroll resets.
                if (
                    ((lastGamepad.IsButtonDown(Buttons.RightStick) == false) && (GamePad.GetState(PlayerIndex.One).IsButtonDown(Buttons.RightStick) == true)) ||
                    (lastKeyboard.IsKeyUp(Keys.Left) == true && currentKeyboard.IsKeyDown(Keys.Left) == true) ||
                    (lastKeyboard.IsKeyUp(Keys.Right) == true && currentKeyboard.IsKeyDown(Keys.Right) == true))
                {
                    textBoxOpen = false;
                }
              

                if (!textBoxOpen && lastTextBoxOpen)
                {
                    jpnLine = "";
                }

                // This runs only on the closed-to-open edge, so the ROM is read and a render
                // target created once per box, not every frame. The previous one is disposed.
                if (textBoxOpen && !lastTextBoxOpen)
                {
                       textOverlayY = 0;

                        // Two bytes, read little-endian.
                        lineID = GrabData(0x1CF0, 2);
                        // Only lineID values from 13 up to Count + 1 are used. For example, lineID
                        // 13 selects index 11.
                        if (lineID >= 13 && lineID - 2 < jpnPointerList.Count)
                        {
                            jTextStart = jpnPointerList.ElementAt(lineID - 2);
                        }
                        // GetLine decodes from jTextStart up to its terminator. Passing the field
                        // by ref hands GetLine the same table for its lookups.
                        jpnLine = table.GetLine(z3File, ref table, (int)jTextStart);              

                        if (textOverlay != null) { textOverlay.Dispose(); }
                        textOverlay = CreateTextOverlay(jpnLine);
                }


                if (textBoxOpen && lastTextBoxOpen)
                {
                    confirmedTextBoxOpen = true;
                }

                // The scroll moves 10 pixels per frame while the key or stick is held. It stops at
                // the top and at the overlay's height. Draw shortens the source rectangle near the
                // bottom.
                if (GamePad.GetState(PlayerIndex.One).ThumbSticks.Right.Y > 0 || currentKeyboard.IsKeyDown(Keys.Up))
                {
                    // Up is checked first, so holding Up and Down together scrolls up.
                    textOverlayY -= 10;
                    if (textOverlayY < 0)
                        textOverlayY = 0;
                }
                else if (GamePad.GetState(PlayerIndex.One).ThumbSticks.Right.Y < 0 || currentKeyboard.IsKeyDown(Keys.Down))
                {
                    textOverlayY += 10;
                    // The null check covers the frames before any box has opened.
                    if (textOverlay != null && textOverlayY > textOverlay.Height)
                        textOverlayY = textOverlay.Height;
                }

            }

            // Exit fires when Escape is released. This sits outside the error guard, so it also
            // works on the error screen.
            if (lastKeyboard.IsKeyDown(Keys.Escape) && currentKeyboard.IsKeyUp(Keys.Escape))
            {
                this.Exit();
            }

            // These are saved after every comparison, so the next frame compares against this one.
            lastTextBoxOpen = textBoxOpen;
            lastKeyboard = currentKeyboard;
            lastGamepad = GamePad.GetState(PlayerIndex.One);
            lastMode = mode;

            base.Update(gameTime);
        }
      
        protected override void Draw(GameTime gameTime)
        {

            // Immediate sorting draws each sprite in call order. PointClamp keeps the pixels sharp
            // without smoothing.
            spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.NonPremultiplied, SamplerState.PointClamp, null, null);
            
            if (errorMessage != "")
            {
                GraphicsDevice.Clear(new Color(0, 0, 0));
                // This lists every message collected in errorMessage under a fixed heading.
                DrawText("ERROR OCCURRED\nPRESS ESCAPE TO EXIT\n\n" + errorMessage, spriteBatch, new Vector2(10f, 10f), Color.Yellow, Color.Black, tinyFont);
                spriteBatch.End();
                base.Draw(gameTime);
            }
            else
            {
                GraphicsDevice.Clear(new Color(255, 0, 255));



            // The overlay is drawn at y = 18 - 10 = 8.
            const int boxY = 18;
            const int boxIncY = 28;
            int overlayDrawY = boxY;


            spriteBatch.Draw(sidePanel, Vector2.Zero, Color.White);

            if (confirmedTextBoxOpen)
            {
                if (textOverlay != null)
                {
                    overlayDrawY -= 10;

                    // For example, with an overlay 2000 high and textOverlayY at 1500, 1500 + 782
                    // is at least 2000, so sourceHeight becomes 500. At textOverlayY = 2000 it
                    // becomes 0.
                    int sourceHeight = 782;
                    if (textOverlayY+ sourceHeight >= textOverlay.Height)
                    {
                        sourceHeight = textOverlay.Height- textOverlayY;
                    }

                    spriteBatch.Draw(textOverlay, new Vector2(10f, overlayDrawY ), new Rectangle(0, textOverlayY, textOverlay.Width, sourceHeight), Color.White);
                }
                overlayDrawY += boxIncY;
            }
 

            spriteBatch.End();

            base.Draw(gameTime);
            }
            
        }
       

        /// <summary>
        /// Allocates a buffer of size bytes and fills it from the target process at the given
        /// address.
        /// </summary>
        public static byte[] ReadMemory(IntPtr address, int size, int processHandle)
        {
            byte[] bytes = new byte[size];
            ReadProcessMemory(processHandle, address, bytes, size, 0);
            return bytes;
        }

        /// <summary>
        /// Joins the bytes little-endian. For example, bytes 0x34, 0x12 give 0x1234. A size above 4
        /// would shift past the width of an int.
        /// </summary>
        public int GrabData(int address, int size)
        {
            int n = 0;
            byte[] bytes = ReadMemory((IntPtr)(this.pcRamAddress + address), size, this.processHandle);
            for (int i = 0; i < size; i++)
            {
                n += bytes[i] << (8 * i);
            }

            return n;
        }

        /// <summary>
        /// Same assembly as GrabData, offset from the ROM base address instead.
        /// </summary>
        public int GrabROMData(int address, int size)
        {
            int n = 0;
            byte[] bytes = ReadMemory((IntPtr)(this.pcRomAddress + address), size, this.processHandle);
            for (int i = 0; i < size; i++)
            {
                n += bytes[i] << (8 * i);
            }
            return n;
        }

        /// <summary>
        /// Same assembly as GrabData, offset from the VRAM base address instead.
        /// </summary>
        public int GrabVRAMData(int address, int size)
        {
            int n = 0;
            byte[] bytes = ReadMemory((IntPtr)(this.pcVramAddress + address), size, this.processHandle);
            for (int i = 0; i < size; i++)
            {
                n += bytes[i] << (8 * i);
            }
            return n;
        }

       

        /// <summary>
        /// Only the first byte of the buffer is written, whatever its length. The handle opened in
        /// LoadContent carries the same all-access rights (0x1F0FFF) and is used again.
        /// </summary>
        public void WriteData(byte[] bytes, int address)
        {
            int n = 0;
            WriteProcessMemory(this.processHandle, (IntPtr)(this.pcRamAddress + address), bytes, 1, ref n);
        }

        /// <summary>
        /// Tests one bit. For example, GetBit(0x05, 2) is true and GetBit(0x05, 1) is false.
        /// </summary>
        public static bool GetBit(int byt, int bitNumber)
        {
            return (byt & (1 << bitNumber)) != 0;
        }

        /// <summary>
        /// The shadow is drawn first, 2 pixels down and to the right, so the main text lands on top
        /// of it.
        /// </summary>
        private void DrawText(string str, SpriteBatch spriteBatch, Vector2 vector, Color color, Color shadowColor, SpriteFont sfont)
        {
            spriteBatch.DrawString(sfont, str, vector + new Vector2(2f, 2f), shadowColor);
            spriteBatch.DrawString(sfont, str, vector, color);
        }




        #region Experimental
        /// <summary>
        /// Walks the file from 0x0E0000 and records the start offset of each line. A line ends at
        /// 0xFB, and a 0xFD byte also consumes the byte after it so that byte is not read as a
        /// terminator. The outer loop runs for sepCount 0 through 394, which gives 395 entries. At
        /// the end of the file ReadByte returns -1, which ends the inner loop, so any remaining
        /// entries all record the end position.
        /// </summary>
        private void CreateSFCPointerList(FileStream f)
        {
            f.Seek(0x0E0000, SeekOrigin.Begin);
            int b = 0;
            int sepCount = 0;
            while (sepCount <= 394)
            {
                jpnPointerList.Add(f.Position);
                
                b = f.ReadByte();
                while (b != 0xFB && b != -1)
                {
                    if (b == 253)
                    {
                        b = f.ReadByte();                        
                    }
                    b = f.ReadByte();
                }
                sepCount++;
            }
        }

        private RenderTarget2D CreateTextOverlay(string text)
        {
            // Text that reaches past 2000 pixels is cut off, and the scroll limits in Update use
            // this height.
            RenderTarget2D rT2D = new RenderTarget2D(graphics.GraphicsDevice, 266, 2000);
            graphics.GraphicsDevice.SetRenderTarget(rT2D);
            spriteBatch.Begin();
            // Clearing to transparent lets the side panel show through behind the text.
            GraphicsDevice.Clear(Color.Transparent);
            DrawText("Japanese Script", spriteBatch, new Vector2(14f, 10f), Color.Yellow, Color.Black, font);

            DrawText(text, spriteBatch, new Vector2(10f, 80f), Color.White, Color.Black, jpnFont);

            spriteBatch.End();
            graphics.GraphicsDevice.SetRenderTarget(null);
            return rT2D;

        }

        /// <summary>
        /// Returns the positions of the set bits among the low 8, in ascending order. For example,
        /// 0x05 gives [0, 2]. Zero gives an empty array, and bits above 7 are ignored.
        /// </summary>
        private int[] GetPointedAt(int flags)
        {
            int[] pointedAt = new int[0];
            List<int> pointedAtList = new List<int>();

            int i = 0;
            while (i < 8)
            {
                int bit = flags & (1 << i);

                if (bit != 0)
                {
                    pointedAtList.Add(i);
                }
                i++;
            }

            if (pointedAtList.Count > 0)
            {
                pointedAt = pointedAtList.ToArray();
            }

            return pointedAt;
        }
        #endregion
    }
}
