// Stand-in for the PA Control Board's bootloader. No board is attached to the machines this
// program is built on, so this console program opens a pseudo-terminal, prints the path of
// its slave side and answers there what Settings.cs sends, keeping EEPROM and flash in memory.
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace PABoard
{
    class Board
    {
        #region const
        public const int eeprom_size = 1024;
        public const int flash_size = 30720;
        private const string board_response = "PA Control Board BOOT";
        private const string ack = "\r";
        private const int O_RDWR = 2;
        private const int O_NOCTTY = 0x100;
        #endregion

        #region variables
        public byte[] EEPROM = new byte[eeprom_size];
        public byte[] Flash = new byte[flash_size];
        public string SlavePath;
        private int master;
        private int slave;
        private int address = 0;
        private bool verify_ok = true;
        #endregion

        #region libc
        [DllImport("libc")] private static extern int posix_openpt(int flags);
        [DllImport("libc")] private static extern int grantpt(int fd);
        [DllImport("libc")] private static extern int unlockpt(int fd);
        [DllImport("libc")] private static extern IntPtr ptsname(int fd);
        [DllImport("libc")] private static extern int open(string path, int flags);
        [DllImport("libc")] private static extern IntPtr read(int fd, byte[] buf, UIntPtr count);
        [DllImport("libc")] private static extern IntPtr write(int fd, byte[] buf, UIntPtr count);
        #endregion

        #region Constructor
        /// <summary>
        /// The EEPROM holds the image (a settings file saved by the program is one) and is erased
        /// (255) past it; the flash starts erased.
        /// </summary>
        public Board(byte[] image)
        {
            for (int i = 0; i < eeprom_size; i++)
                EEPROM[i] = 255;
            for (int i = 0; i < flash_size; i++)
                Flash[i] = 255;
            Array.Copy(image, EEPROM, Math.Min(image.Length, eeprom_size));
        }
        #endregion

        #region methods
        /// <summary>
        /// Opens the pseudo-terminal. The board keeps a slave descriptor of its own open, so the
        /// line stays up while the program closes and opens the port.
        /// </summary>
        public void Open()
        {
            master = posix_openpt(O_RDWR | O_NOCTTY);
            if (master < 0 || grantpt(master) != 0 || unlockpt(master) != 0)
                throw new IOException("No pseudo-terminal");
            SlavePath = Marshal.PtrToStringAnsi(ptsname(master));
            slave = open(SlavePath, O_RDWR | O_NOCTTY);
        }

        private byte Next()
        {
            byte[] buf = new byte[1];
            if ((long)read(master, buf, (UIntPtr)1) != 1)
                throw new IOException("The line is closed");
            return buf[0];
        }

        private void Send(byte[] data, int offset, int count)
        {
            byte[] buf = new byte[count];
            Array.Copy(data, offset, buf, 0, count);
            write(master, buf, (UIntPtr)count);
        }

        public void Send(string text)
        {
            Send(System.Text.Encoding.ASCII.GetBytes(text), 0, text.Length);
        }

        /// <summary>
        /// Answers one command after another: Z, A, e, E, C, F, v and V as Settings.cs sends them.
        /// </summary>
        public void Serve()
        {
            while (true)
            {
                char cmd = (char)Next();
                int offset, count;
                switch (cmd)
                {
                    case 'Z':
                        Send(board_response);
                        Console.WriteLine("Z: device ID");
                        break;
                    case 'A':
                        address = 0;
                        verify_ok = true;
                        Send(ack);
                        Console.WriteLine("A: address 0");
                        break;
                    case 'e':
                        offset = Next();
                        count = Next();
                        Send(EEPROM, offset, count);
                        Console.WriteLine("e: read {0} EEPROM bytes at {1}", count, offset);
                        break;
                    case 'E':
                        offset = Next();
                        count = Next();
                        for (int i = 0; i < count; i++)
                            EEPROM[offset + i] = Next();
                        Send(ack);
                        Console.WriteLine("E: wrote {0} EEPROM bytes at {1}", count, offset);
                        break;
                    case 'C':
                        for (int i = 0; i < flash_size; i++)
                            Flash[i] = 255;
                        Send(ack);
                        Console.WriteLine("C: flash erased");
                        break;
                    case 'F':
                        Next();
                        count = Next();
                        Console.WriteLine("F: wrote {0} flash bytes at {1}", count, address);
                        for (int i = 0; i < count; i++)
                            Flash[address++] = Next();
                        Send(ack);
                        break;
                    case 'v':
                        Next();
                        count = Next();
                        Console.WriteLine("v: compared {0} flash bytes at {1}", count, address);
                        for (int i = 0; i < count; i++)
                            if (Flash[address++] != Next())
                                verify_ok = false;
                        break;
                    case 'V':
                        Send(verify_ok ? "1" : "0");
                        Console.WriteLine("V: verify {0}", verify_ok ? "passed" : "failed");
                        break;
                    default:
                        Console.WriteLine("unknown command {0}", (int)cmd);
                        break;
                }
            }
        }

        static void Main(string[] args)
        {
            Board board = new Board(args.Length > 0 ? File.ReadAllBytes(args[0]) : new byte[0]);
            board.Open();
            Console.WriteLine(board.SlavePath);
            board.Serve();
        }
        #endregion
    }
}
