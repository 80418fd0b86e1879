/*
 * Tests run the built tosfstool in a separate dotnet process and check its exit code, its output
 * and the files it leaves behind. The image test fills a temporary folder with a 1300-byte file
 * and an empty one, builds an image from it, then walks the image's header, its entry table and
 * each file's sector chain, and compares the recovered names and bytes with the originals. The
 * argument test passes three arguments and expects a message and no image.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace tosfstool.Tests {
    public class ProgramTests {
        //Runs the built program in its own process, as Program calls Environment.Exit.
        static int Run(out string output, params string[] args) {
            ProcessStartInfo start = new ProcessStartInfo("dotnet", new[] { Path.Combine(AppContext.BaseDirectory, "tosfstool.dll") }.Concat(args)) { RedirectStandardOutput = true };
            using Process process = Process.Start(start);
            output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return process.ExitCode;
        }

        [Fact]
        public void ImageFatLeadsThroughChainedSectorsToEachFile() {
            string folder = Directory.CreateTempSubdirectory().FullName;
            byte[] big = Enumerable.Range(0, 1300).Select(i => (byte)(i * 7)).ToArray();
            // The image names this file "a,b/c", so the marker in the name is read as a folder
            // separator, while the comma stays as it is.
            File.WriteAllBytes(Path.Combine(folder, "a,b$@DIRECTORY@$c"), big);
            File.WriteAllBytes(Path.Combine(folder, "empty"), new byte[0]);
            Assert.Equal(0, Run(out _, "DISK", "1", folder + ".img", folder));

            byte[] data = File.ReadAllBytes(folder + ".img");
            Assert.Equal(1024 * 1024, data.Length);
            Assert.Equal("$TOSFS$TOSFS", Encoding.ASCII.GetString(data, 0, 12));
            Assert.Equal(512UL, BitConverter.ToUInt64(data, 12));
            Assert.Equal(2048UL, BitConverter.ToUInt64(data, 20));
            Assert.Equal("DISK\0", Encoding.ASCII.GetString(data, 28, 5));
            Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();
            // An entry is in use while its first byte is 1; it holds the first sector at offset 1
            // and a zero-padded name of 247 bytes at offset 9.
            for (int entry = 512; data[entry] == 1; entry += 256) {
                List<byte> read = new List<byte>();
                // Each sector stores the next one at offset 3, and 0 ends the chain.
                for (ulong sector = BitConverter.ToUInt64(data, entry + 1); sector != 0; sector = BitConverter.ToUInt64(data, (int)sector * 512 + 3)) {
                    int at = (int)sector * 512;
                    Assert.Equal(1, data[at]);
                    // A sector with a next sector carries 501 data bytes after its 11-byte header,
                    // and the last one stores its own length at offset 1, so 1300 bytes come back
                    // as 501 + 501 + 298 over three sectors.
                    read.AddRange(data.Skip(at + 11).Take(BitConverter.ToUInt64(data, at + 3) == 0 ? BitConverter.ToUInt16(data, at + 1) : 501));
                }
                files.Add(Encoding.ASCII.GetString(data, entry + 9, 247).TrimEnd('\0'), read.ToArray());
            }
            Assert.Equal(new Dictionary<string, byte[]> { ["a,b/c"] = big, ["empty"] = new byte[0] }, files);
        }

        [Fact]
        public void WrongArgumentCountPrintsNotEnoughArguments() {
            string image = Path.GetTempFileName();
            File.Delete(image);
            // Even when it is short of arguments, the program still exits with 0.
            Assert.Equal(0, Run(out string output, "DISK", "1", image));
            Assert.Equal("Not enough arguments.", output.Trim());
            Assert.False(File.Exists(image));
        }
    }
}
