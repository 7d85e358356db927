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

        // Sends the file after CmdOK, then waits until the service has stored it and closed.
        public static string Send(string host, int port, byte[] data)
        {
            using (TcpClient client = new TcpClient(host, port))
            {
                NetworkStream stream = client.GetStream();
                BinaryWriter writer = new BinaryWriter(stream);
                writer.Write("CmdKobletil");
                string svar = new BinaryReader(stream).ReadString();
                if (svar == "CmdOK")
                {
                    writer.Write("CmdSendPakkseddel");
                    writer.Write(data.Length.ToString());
                    writer.Write(data);
                    writer.Flush();
                    while (stream.Read(new byte[1], 0, 1) > 0)
                    {
                    }
                }
                return svar;
            }
        }
    }
}
