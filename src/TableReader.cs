using System;
using System.Collections;
using System.IO;

/// <summary>
/// This is a two-way map between hex codes and text entries, loaded from a HEX=ENTRY file.
/// </summary>
public class TableReader
{

    private Hashtable htoeEntries = null;
    private Hashtable etohEntries = null;

    private string tableFilename;
    private int maxLineWidth = 10;

    public TableReader()
    {

    }

    public TableReader(string filename)
    {
        LoadTextTable(filename);
    }

    public void LoadTextTable(string filename)
    {
        this.tableFilename = filename;

        string[] lines = System.IO.File.ReadAllLines(tableFilename);

        htoeEntries = new Hashtable();
        etohEntries = new Hashtable();

        // A line without '=', such as a blank one, is skipped. Anything after a second '=' is
        // dropped. If a key or entry appears twice, the later line wins.
        foreach (string line in lines)
        {
            //file is in format HEX=ENTRY
            string[] keyValue = line.Split('=');
            if (keyValue.Length < 2)
                continue;
            htoeEntries[keyValue[0]] = keyValue[1];
            etohEntries[keyValue[1]] = keyValue[0];
        }
    }

    /// <summary>
    /// Lookup uses uppercase hex with no leading zeros. Code 0x0A looks for key "A", so a key
    /// written as "0A" in the file is never found. An unknown code returns null.
    /// </summary>
    public string HexToEntry(int hex)
    {
        string hexStr = String.Format("{0:X}", hex);
        if (htoeEntries[hexStr] != null)
            return (string)htoeEntries[hexStr];
        else
            return null;
    }

    /// <summary>
    /// This returns -1 when the entry is absent. The stored hex string must parse as hex, or
    /// Int32.Parse throws.
    /// </summary>
    public int EntryToHex(string entry)
    {
        if (etohEntries[entry] != null)
            return Int32.Parse((string)etohEntries[entry], System.Globalization.NumberStyles.HexNumber);
        else
            return -1;
    }

    /// <summary>
    /// After one of these characters, a box break becomes a blank line. Otherwise the text runs on.
    /// </summary>
    public bool isSentenceEnder(string lastChar)
    {
        if (lastChar == "…" || lastChar == "？" || lastChar == "！" || lastChar == "」" || lastChar == "。" || lastChar == "「" || lastChar == "、" || lastChar == "－" || lastChar == "←" || lastChar == "→" || lastChar == "♃" || lastChar == "♄" || lastChar == "♅" || lastChar == "→" || lastChar == "←" || lastChar == "ぞ" || lastChar == "だ")
        {
            return true;
        }
        else
        {
            return false;
        }
    }

    /// <summary>
    /// This decodes from loc until an 0xFB byte or until maxLength bytes are consumed. bytesRead counts
    /// every byte read, including argument bytes. Lines are wrapped every maxLineWidth (10) width
    /// units.
    /// </summary>
    public string GetLine(FileStream f, ref TableReader t, int loc, int maxLength = 5000)
    {
        string text = "";
        int b = 0;
        int bytesRead = 0;
        int currWidth = 0;
        f.Seek(loc, SeekOrigin.Begin);
        // If the first byte is 0xFB, the loop never runs and an empty string is returned. At end
        // of file, ReadByte keeps returning -1, and only the maxLength check ends the loop.
        b = f.ReadByte();
        bytesRead++;
        while (b != 0xFB)
        {
            if (b == 0xF7)
            {
                //newline
                //i.e. "\n"
                b = 3;
            }
            else if (b == 0xF6 || b == 0xF8)
            {
                //2-tall message end

                if (text.Length > 0)
                {
                    string lastChar = text.Substring(text.Length - 1, 1);
                    if (isSentenceEnder(lastChar))
                    {
                        text += "\n\n";
                        currWidth = 0;
                    }
                }
              
            }
            else if (b == 0xF9)
            {
                //2-tall message confirm
                if (text.Length > 0)
                {
                    string lastChar = text.Substring(text.Length - 1, 1);
                    if (isSentenceEnder(lastChar))
                    {
                        text += "\n\n";
                        currWidth = 0;
                    }
                }

              
            }
            else if (b == 0xFA)
            {
                //scroll text box up
                //next byte is number of lines
                int lineCount = f.ReadByte();
                bytesRead++;
                if (text.Length > 0)
                {
                   
                
                        string lastChar = text.Substring(text.Length - 1, 1);
                        //for these sentence enders, we still want a new \n\n
                        if (isSentenceEnder(lastChar))
                        {
                            text += "\n\n";
                            currWidth = 0;
                        }
                    
                }
            }
            else if (b == 0xFC)
            {
                //window freeze delay
                int delay = f.ReadByte();
                bytesRead++;
            }
            else if (b == 0xFD)
            {
                //jpn specific code for 64768 to 65023
                int jSpecCode = f.ReadByte();
                bytesRead++;
                // 64768 is 0xFD00, so 0xFD followed by byte n looks up table key FD00+n. For
                // example, n = 0x12 gives key "FD12".
                text += t.HexToEntry(64768 + jSpecCode);
                currWidth++;
            }
            else if (b == 0xFE)
            {
                int code = f.ReadByte();
                bytesRead++;
                if (code == 0x67) //YES
                {

                }
                else if (code == 0x68) //:yes
                {

                }
                else if (code == 0x6F) //NO
                {

                }
                else if (code == 0x70) //:no
                {

                }
                else if (code == 0x71) //RIGHT ARROW
                {

                }
                else if (code == 0x72) //:right arrow
                {

                }
                else if (code == 0x73) //RIGHT ARROW
                {

                }
                else if (code == 0x74) //:right arrow
                {

                }
                else if (code == 0x75) //RIGHT ARROW
                {

                }
                else if (code == 0x76) //:right arrow
                {

                }
                else if (code == 0x77) //DESTINATION
                {
                    // These control codes carry one argument byte, which is skipped unread.
                    f.ReadByte();
                    bytesRead++;
                }
                else if (code == 0x78) //:destination
                {
                    f.ReadByte();
                    bytesRead++;
                }
                else if (code == 0x79) //HERO
                {
                    f.ReadByte();
                    bytesRead++;
                }
                else if (code == 0x7A) //:hero
                {
                    f.ReadByte();
                    bytesRead++;
                }
                else if (code == 0x7B) //TERMINATION
                {

                }
                else if (code == 0x7C) //:termination
                {

                }
                else if (code == 0x7D) //WISHBONE
                {

                }
                else if (code == 0x7E) //:wishbone
                {

                }
                else if (code == 0x7F) //BOUNDARY
                {

                }
                else if (code == 0x80)//:boundary
                {

                }
                else if (code == 0x69) //ITEM
                {
                    // Each placeholder letter counts one width unit. The wrap is checked after
                    // each letter, so a word can break across lines.
                    text += "I";
                    currWidth++;
                    if (currWidth % maxLineWidth == 0)
                    {
                        text += "\n";
                        currWidth=0;
                    }
                    text += "T";
                    currWidth++;
                    if (currWidth % maxLineWidth == 0)
                    {
                        text += "\n";
                        currWidth = 0;
                    }
                    text += "E";
                    currWidth++;
                    if (currWidth % maxLineWidth == 0)
                    {
                        text += "\n";
                        currWidth = 0;
                    }
                    text += "M";
                    currWidth++;
                    if (currWidth % maxLineWidth == 0)
                    {
                        text += "\n";
                        currWidth = 0;
                    }
                }
                else if (code == 0x6B || code == 0x6C || code == 0x6D || code == 0x6E)
                {
                    // These codes also take one argument byte, which is skipped.
                    f.ReadByte();
                    bytesRead++;
                }
                else if (code == 0x6A) //LINK JAPANESE
                {
                    text += "L";
                    currWidth++;
                    if (currWidth % maxLineWidth == 0)
                    {
                        text += "\n";
                        currWidth = 0;
                    }
                    text += "I";
                    currWidth++;
                    if (currWidth % maxLineWidth == 0)
                    {
                        text += "\n";
                        currWidth = 0;
                    }
                    text += "N";
                    currWidth++;
                    if (currWidth % maxLineWidth == 0)
                    {
                        text += "\n";
                        currWidth = 0;
                    }
                    text += "K";
                    currWidth++;
                    if (currWidth % maxLineWidth == 0)
                    {
                        text += "\n";
                        currWidth = 0;
                    }
                }
            }
            else if (b == 0xFF)
            {
                // 0xFF becomes a full-width space. Runs of them collapse to one, and none is added
                // at the very start.
                if (text.Length > 0 && text.Substring(text.Length - 1, 1) != "　")
                {
                    text += "　";
                    currWidth++;
                }
            }
            else if (b == 0xE4) //2 wide for some glyphs in battle
            {
                // This advances the width by two without adding text, so wrapping can come earlier
                // than the visible characters suggest. A wrap that falls between the two is made
                // there.
                currWidth++;
                if (currWidth % maxLineWidth == 0)
                {
                    text += "\n";
                    currWidth = 0;
                }
                currWidth++;
            }
            else
            {
                text += t.HexToEntry(b);
                currWidth++;
            }

            // A newline is added only when the text is not empty and does not already end in one.
            // This avoids doubling a break that the control codes already made.
            if (currWidth != 0 && currWidth % maxLineWidth == 0 && text.Length > 0)
            {
                {
                    string lastChar = text.Substring(text.Length-1, 1);
                    if (lastChar != "\n")
                    {
                        text += "\n";
                    

                    }
                }
            }

            
            // The terminator is tested on the freshly read byte, so 0xFB is never passed to the
            // branches above.
            b = f.ReadByte();
            bytesRead++;
            if (b == 0xFB || bytesRead > maxLength)
                break; //not sure why you can't read past 0xFB but program only works when it terminates here
        }
        return text;
    }

    /// <summary>
    /// Characters with no table entry are dropped. Each code up to 0xFF is stored as one byte, a
    /// higher one (such as FD12) as its two bytes, FD then 12, as GetLine reads them, and a 0x00
    /// is appended. If no character maps, this returns null rather than an empty array.
    /// </summary>
    public byte[] StringToHex(string str)
    {
        ArrayList hexArr = new ArrayList();
        byte[] gameBytes = null;
        //no discriminating all same bit, pretty sure games reads it like that
        int hex = 0;
        for (int i = 0; i < str.Length; i++)
        {
            hex = EntryToHex(str[i].ToString());
            if (hex != -1)
            {
                if (hex > 0xFF)
                    hexArr.Add((byte)(hex >> 8));
                hexArr.Add((byte)hex);
            }
        }
        if (hexArr.Count > 0)
        {
            gameBytes = new byte[(hexArr.Count + 1)];
            for (int i = 0; i < hexArr.Count; i++)
            {
                gameBytes[i] = (byte)hexArr[i];
            }
            gameBytes[hexArr.Count] = 0x00; //terminator byte
        }
        return gameBytes;
    }
}
