/*
 * Converts every .rec file in the working directory into a semicolon-separated text file named
 * after it with ".csv" appended, echoing each output line to the console. Main finds the files and
 * hands each to ReadRec, which reads fixed-layout binary records one after another until the
 * stream ends. ReadChar decodes single bytes for the text fields, and ReadRec builds each output
 * line from three strings and two date-time values.
 */
using System;
using System.IO;
using System.Text;

namespace TorbeNex
{
  class Program
  {
    static void Main(string[] args)
    {
      // Only the current working directory is searched; with no matches nothing is converted and
      // the program just waits for ENTER.
      foreach (var file in Directory.GetFiles(".", "*.rec"))
      {
        ReadRec(file);
      }

      Console.WriteLine("Press ENTER to exit");
      Console.ReadLine();
    }

    static void ReadRec(string file)
    {
      int i;
      string c;
      long seconddays;

      // The input is opened read-only, while the output file is created or overwritten; disposing
      // the writer at the end of the using blocks flushes the last lines to disk.
      using (BinaryReader reader = new BinaryReader(new FileStream(file, FileMode.Open, FileAccess.Read)))
      {
        using (FileStream fs = new FileStream(file + ".csv", FileMode.Create))
        {
          using (StreamWriter swr = new StreamWriter(fs))
          {
            var size = 0d;
            Int32 value32;
            Int16 value16;
            Byte @byte;
            Int64 firstdays = 0;
            Int64 firsttime = 0;
            Int64 secondtime = 0;
            Double value64;
            string lot;
            string slotid;
            string screenid;
            string firstdatetime;
            string seconddatetime;
            int rownumber = 0;
            // The end-of-stream check happens only before a record starts; a file that ends
            // partway through a record makes a later Read call throw.
            while (reader.BaseStream.Position != reader.BaseStream.Length)
            {
              rownumber++;
              
              // These leading values are read only to move past their bytes and are never used.
              value64 = reader.ReadDouble();

              value32 = reader.ReadInt32();
              value32 = reader.ReadInt32();
              value32 = reader.ReadInt32();

              value16 = reader.ReadInt16();

              // BinaryReader reads its integers little-endian, so the day count and time are built
              // by hand from bytes, high byte first: 0x01 0x2C gives 1*256+44 = 300 days.
              @byte = reader.ReadByte();
              firstdays = @byte * 256;
              @byte = reader.ReadByte();
              firstdays = firstdays + @byte;

              @byte = reader.ReadByte();
              // A first time byte of 128 or more marks no time: the other three bytes are skipped
              // and the time stays 0, which later leaves the time part out of the output.
              if (@byte < 128)
              {
                firsttime = @byte * 256 * 256 * 256;
                @byte = reader.ReadByte();
                firsttime = firsttime + @byte * 256 * 256;
                @byte = reader.ReadByte();
                firsttime = firsttime + @byte * 256;
                @byte = reader.ReadByte();
                firsttime = firsttime + @byte;
              }
              else
              {
                firsttime = 0;
                @byte = reader.ReadByte();
                @byte = reader.ReadByte();
                @byte = reader.ReadByte();
              }

              @byte = reader.ReadByte();
              value16 = reader.ReadInt16();

              @byte = reader.ReadByte();
              seconddays = @byte * 256;
              @byte = reader.ReadByte();
              seconddays = seconddays + @byte;

              @byte = reader.ReadByte();
              if (@byte < 128)
              {
                secondtime = @byte * 256 * 256 * 256;
                @byte = reader.ReadByte();
                secondtime = secondtime + @byte * 256 * 256;
                @byte = reader.ReadByte();
                secondtime = secondtime + @byte * 256;
                @byte = reader.ReadByte();
                secondtime = secondtime + @byte;
              }
              else
              {
                secondtime = 0;
                @byte = reader.ReadByte();
                @byte = reader.ReadByte();
                @byte = reader.ReadByte();
              }

              @byte = reader.ReadByte();
              value16 = reader.ReadInt16();

              // The length is big-endian like the day count: bytes 0x00 0x06 give 6.
              @byte = reader.ReadByte();
              size =0;
              if (@byte > 0)
              {
                size = @byte * 256;
              }
              @byte = reader.ReadByte();
              size = size + @byte;
              lot = "";
              // The body reads one extra character and adds 1 to i, so each pass takes two bytes
              // and keeps only the second; a length of 6 gives passes at i = 1, 3 and 5, reading 6
              // bytes and keeping 3 characters.
              for (i = 1; i <= size; i++)
              {
                c = ReadChar(reader);
                i = i + 1;
                c = ReadChar(reader);
                lot = lot + c;
              }

              value16 = reader.ReadInt16();

              @byte = reader.ReadByte();
              // Only the second length byte is used for this field.
              @byte = reader.ReadByte();
              slotid = "";
              for (i = 1; i <= @byte; i++)
              {
                c = ReadChar(reader);
                i = i + 1;
                // Unlike the lot loop, both characters of each pair are kept.
                slotid = slotid + c + ReadChar(reader);
              }

              value16 = reader.ReadInt16();

              @byte = reader.ReadByte();
              @byte = reader.ReadByte();
              screenid = "";
              for (i = 1; i <= @byte; i++)
              {
                c = ReadChar(reader);
                i = i + 1;
                screenid = screenid + ReadChar(reader);
              }
              if (seconddays > 0)
              {
                // A non-zero day count is added to 12 Nov 1926, so 300 days gives "08.09.1927".
                seconddatetime = new DateTime(1926, 11, 12).AddDays(seconddays).ToString("dd.MM.yyyy");
              }
              else
              {
                seconddatetime = "";
              }
              if (secondtime > 0)
              {
                // The time is taken as milliseconds: 3600000 gives " 01:00:00" after the date.
                seconddatetime = seconddatetime + " " + TimeSpan.FromMilliseconds(secondtime).ToString();
              }
              else
              {
                seconddatetime = seconddatetime ?? "";
              }
              if (firstdays > 0)
              {
                firstdatetime = new DateTime(1926, 11, 12).AddDays(firstdays).ToString("dd.MM.yyyy");
              }
              else
              { 
                firstdatetime = "";
              }
              if (firsttime > 0)
              {
                firstdatetime = firstdatetime + " " + TimeSpan.FromMilliseconds(firsttime).ToString();
              }
              else
              {
                firstdatetime = firstdatetime ?? "";
              }
              string line = screenid + "; " + lot + "; " + slotid + "; " + firstdatetime + "; " + seconddatetime;
              swr.WriteLine(line);
              Console.WriteLine(line);
            }
          }
        }
      }
    }

    /// <summary>
    /// Reads exactly one byte; control bytes below 32 are dropped as an empty string, and any other
    /// byte becomes one Latin-1 character.
    /// </summary>
    private static string ReadChar(BinaryReader reader)
    {
      var value = reader.ReadBytes(1);
      if (value[0] < 32)
      {
        return string.Empty;
      }
      return Encoding.Latin1.GetString(value);
    }
  }
}
