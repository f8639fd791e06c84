// Stand-in for the maker's licence library and its licence server, which can't be had here. It
// holds no licence and refuses every licence response, so wherever a licence is required it is
// expired. The message server is a named pipe, named after the application type, that answers
// ping with ack.
using System;
using System.IO;
using System.IO.Pipes;

namespace Calbevex.BELVIZA.Licensing
{
    public static class License
    {
        public static bool LicenseRequired { get; set; } = true;

        public static bool Expired()
        {
            return LicenseRequired;
        }

        public static bool HasRemainingTime(int days)
        {
            return !LicenseRequired;
        }

        public static void Checkin()
        {
        }

        public static void Response(byte[] response)
        {
            throw new InvalidOperationException("License response refused: no license server is available.");
        }
    }

    public static class LicenseMessageServer
    {
        public enum ApplicationType
        {
            WindowsService
        }

        public static void StartLicenseMessageServer(ApplicationType type)
        {
            while (true)
            {
                using (var pipe = new NamedPipeServerStream(type.ToString(), PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances))
                {
                    pipe.WaitForConnection();
                    var reader = new StreamReader(pipe);
                    var writer = new StreamWriter(pipe) { AutoFlush = true };
                    writer.WriteLine(reader.ReadLine() == "ping" ? "ack" : "");
                }
            }
        }

        public static string NamedPipeAction(string pipeName, string action, string data)
        {
            using (var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut))
            {
                pipe.Connect(5000);
                var writer = new StreamWriter(pipe) { AutoFlush = true };
                writer.WriteLine(data == null ? action : action + " " + data);
                return new StreamReader(pipe).ReadLine();
            }
        }
    }
}
