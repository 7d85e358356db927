// Stand-in for the handheld terminal, a device: sends one file to the service the way the
// service's KlientHandler reads it. Usage: Terminal.exe host port file
using System;
using System.IO;
using System.Net.Sockets;

namespace Terminal
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.Error.WriteLine("Bruk: Terminal.exe host port fil");
                return 2;
            }
            string svar = Send(args[0], int.Parse(args[1]), File.ReadAllBytes(args[2]));
            Console.WriteLine("Svar: " + svar);
            return svar == "CmdOK" ? 0 : 1;
        }

        // Sends the files and CmdKoblefra after CmdOK in one write, then waits until the service
        // has stored them and closed.
        public static string Send(string host, int port, params byte[][] files)
        {
            using (TcpClient client = new TcpClient(host, port))
            {
                NetworkStream stream = client.GetStream();
                new BinaryWriter(stream).Write("CmdKobletil");
                string svar = new BinaryReader(stream).ReadString();
                if (svar == "CmdOK")
                {
                    MemoryStream commands = new MemoryStream();
                    BinaryWriter writer = new BinaryWriter(commands);
                    foreach (byte[] data in files)
                    {
                        writer.Write("CmdSendPakkseddel");
                        writer.Write(data.Length.ToString());
                        writer.Write(data);
                    }
                    writer.Write("CmdKoblefra");
                    stream.Write(commands.ToArray(), 0, (int)commands.Length);
                    while (stream.Read(new byte[1], 0, 1) > 0)
                    {
                    }
                }
                return svar;
            }
        }
    }
}
