/*
 * Opens a drive folder through class1, prints its header and every in-use entry of the current
 * 256-slot directory under a running number, and with three arguments extracts the entry with that
 * number to the output path before closing the drive.
 */
using System;
using System.Windows.Forms;

//Lists a drive folder; given an entry's number and an output path, extracts that file or folder
public class example
{
    public static void Main(string[] args)
    {
        if (args.Length != 1 && args.Length != 3)
        {
            Console.WriteLine("usage: example drive_folder [number output_path]");
            return;
        }
        class1.progress = new ProgressBar();
        class1.initialize_io(args[0]);
        class1.ReadHeader();
        class1.load_dirents();
        Console.WriteLine("Ident " + class1.fsheader.ident + ", volume id " + Convert.ToString(class1.fsheader.volid) + ", cluster size " + Convert.ToString(class1.fsinfo.cluster_size));
        //Setup dirmaps with the entries in use
        int count = 0;
        for (int i = 0; i < 256; i++)
        {
            class1.dirent d = class1.dirents[i];
            // Slots whose name length is 0xFF, 0xE5 or 0 are skipped, so printed numbers count
            // only used slots: if slots 0 and 2 are used, they print as 0 and 1.
            if (!((d.namelen == 0xFF) | (d.namelen == 0xE5) | (d.namelen == 0x00)))
            {
                // extract takes this printed number, not the slot, so dirmaps must be filled by
                // this loop before the extract call below.
                class1.dirmaps[count].direntnumber = i;
                string kind = "file";
                if ((d.flags & 0x10) == 0x10)
                {
                    kind = "folder";
                }
                Console.WriteLine(Convert.ToString(count) + " " + d.name + " " + Convert.ToString(d.fsize) + " bytes, " + kind);
                count++;
            }
        }
        if (args.Length == 3)
        {
            class1.extract(Convert.ToInt32(args[1]), args[2]);
        }
        class1.destroy_io();
    }
}
