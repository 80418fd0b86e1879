/*
 * Builds a filesystem image from every file in a directory. First it generates FASM source for a
 * 512-byte header and a FAT of 256-byte entries, one per file, and assembles it with FasmNet. Then
 * it fills a data area where each sector is an 11-byte header (used flag, 2-byte used size, 8-byte
 * next-sector pointer) followed by 501 payload bytes. The two loops over the file list must
 * compute identical sector counts, because FAT start sectors come from the first loop and the data
 * layout from the second.
 */
using Binarysharp.Assemblers.Fasm;
using System;
using System.Collections.Generic;
using System.IO;

namespace tosfstool {
    class Program {
        static void Main(string[] args) {
            // The four arguments are label, image size in MiB, output path and source directory.
            if (args.Length != 4) {
                Console.WriteLine("Not enough arguments.");
                Environment.Exit(0);
            }

            // 512 FAT sectors are 262144 bytes, room for 1024 entries of 256 bytes.
            ulong fat_size_sectors = 512;
            ulong data_size_sectors = 2048;
            string label = args[0];
            List<string> finalassembly = new List<string> {
                "org 0",
                "header:",
                "db 36, \"TOSFS\", 36, \"TOSFS\"",
                "dq "+ fat_size_sectors.ToString(),
                "dq " + data_size_sectors.ToString(),
                "db \"" + label + "\"",
                "times 512-($-header) db 0",
                "fat:"
            };

            string[] filepaths = Directory.GetFiles(args[3]);
            int entry_index = 0;
            ulong total_sectors = 0;
            ulong first_sector = 0;
            //Generate the FAT entries for the files in the FAT.
            foreach (string filepath in filepaths) {
                first_sector = total_sectors;
                // Sector count is the length divided by 501, rounded up, since each sector holds
                // 501 payload bytes; a 1000-byte file takes 2 sectors.
                total_sectors += (ulong)new FileInfo(filepath).Length / 501;
                if ((ulong)new FileInfo(filepath).Length % 501 > 0) {
                    total_sectors++;
                }
                finalassembly.Add("e" + entry_index.ToString() + ":");
                finalassembly.Add("db 1");
                if (new FileInfo(filepath).Length != 0) {
                    // The address is absolute: filedata sits at 512 + 262144 = 262656 bytes,
                    // sector 513, plus the file's relative first sector.
                    finalassembly.Add("dq " + "(filedata/512)+" + first_sector.ToString());
                }
                else {
                    finalassembly.Add("dq 0");
                }
                // A path flattened into one name with $@DIRECTORY@$ markers is restored to
                // slashes.
                finalassembly.Add("db \"" + Path.GetFileName(filepath).Replace("$@DIRECTORY@$", "/") + "\"");
                finalassembly.Add("times 256-($-e" + entry_index.ToString() + ") db 0");
                entry_index++;
            }

            finalassembly.Add("times " + (fat_size_sectors * 512).ToString() + "-($-fat) db 0");
            finalassembly.Add("filedata:");

            foreach (string asmln in finalassembly) {
                Console.WriteLine(asmln);
            }

            //Assemble fs
            byte[] filesystem = FasmNet.Assemble(finalassembly.ToArray(), 104857600, 5);
            // The data area fills the rest of the image, so the output is exactly args[1] MiB.
            byte[] tempdata = new byte[(Int32.Parse(args[1]) * 1024 * 1024) - filesystem.Length];
            // Reset so that total_sectors becomes each file's running end sector again.
            total_sectors = 0;

            ulong cur_sector = 0;
            //Write the sectors of each file into the data area
            foreach (string filepath in filepaths) {
                total_sectors += (ulong)new FileInfo(filepath).Length / 501;
                if ((ulong)new FileInfo(filepath).Length % 501 > 0) {
                    total_sectors++;
                }
                byte[] file = File.ReadAllBytes(filepath);
                ulong cur_sector_file = 0;
                while (cur_sector < total_sectors) {
                    tempdata[cur_sector * 512] = 1;
                    UInt16 size_in_sector = 0;
                    // A file's sectors are contiguous, so the next pointer is the following
                    // sector, offset by the assembled header's sector count.
                    UInt64 pointer_to_next = ((UInt64)filesystem.LongLength / 512) + ((cur_sector + 1));
                    //If this is the file's last sector, store its used size and end the chain.
                    if (((cur_sector_file * 501) + 501) >= (ulong)file.LongLength) {
                        size_in_sector = (UInt16)(file.Length - (long)(cur_sector_file * 501));
                        pointer_to_next = 0;
                    }

                    for (ulong i = 0; i < 2; i++) {
                        // The size and pointer are written in host byte order.
                        tempdata[cur_sector * 512 + 1 + i] = BitConverter.GetBytes(size_in_sector)[i];
                    }

                    for (ulong i = 0; i < 8; i++) {
                        tempdata[cur_sector * 512 + 3 + i] = BitConverter.GetBytes(pointer_to_next)[i];
                    }

                    for (ulong i = 11; i < 512; i++) {
                        // Payload bytes past the end of the file stay zero.
                        if (((cur_sector_file * 501) + (i - 11)) < (ulong)file.LongLength) {
                            tempdata[(cur_sector * 512) + i] = file[(cur_sector_file * 501) + (i - 11)];
                        }
                    }
                    cur_sector_file++;
                    cur_sector++;
                }
            }

            byte[] data = new byte[filesystem.Length + tempdata.Length];
            filesystem.CopyTo(data, 0);
            tempdata.CopyTo(data, filesystem.Length);

            File.WriteAllBytes(args[2], data);
        }
    }
}
