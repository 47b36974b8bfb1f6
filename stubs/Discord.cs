// Stand-in for the Discord client's local IPC, which the launcher's presence helper talks to:
// listens on the pipe discord-ipc-0 (under Mono the Unix socket $TMPDIR/CoreFxPipe_discord-ipc-0),
// reads frames (4-byte opcode, 4-byte length, UTF-8 JSON), answers the handshake with a READY
// dispatch and each command with a reply carrying its nonce, and prints every frame it receives.
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.RegularExpressions;

static class Discord
{
    static void Main()
    {
        Serve(Console.Out);
    }

    internal static void Serve(TextWriter log)
    {
        while (true)
            using (var pipe = new NamedPipeServerStream("discord-ipc-0", PipeDirection.InOut, 1))
            {
                pipe.WaitForConnection();
                try
                {
                    while (true)
                    {
                        byte[] header = Read(pipe, 8);
                        int opcode = BitConverter.ToInt32(header, 0);
                        string body = Encoding.UTF8.GetString(Read(pipe, BitConverter.ToInt32(header, 4)));
                        log.WriteLine(body);
                        log.Flush();
                        if (opcode == 0) Send(pipe, "{\"cmd\":\"DISPATCH\",\"evt\":\"READY\",\"data\":{\"v\":1}}");
                        else if (opcode == 1) Send(pipe, "{\"cmd\":\"SET_ACTIVITY\",\"evt\":null,\"nonce\":\"" + Regex.Match(body, "\"nonce\":\"(\\w*)\"").Groups[1].Value + "\"}");
                        else break;
                    }
                }
                catch (IOException) { }
            }
    }

    static byte[] Read(Stream pipe, int count)
    {
        byte[] buffer = new byte[count];
        for (int done = 0, read; done < count; done += read)
            if ((read = pipe.Read(buffer, done, count - done)) == 0) throw new IOException("Bağlantı kapandı.");
        return buffer;
    }

    static void Send(Stream pipe, string payload)
    {
        byte[] body = Encoding.UTF8.GetBytes(payload);
        pipe.Write(BitConverter.GetBytes(1), 0, 4);
        pipe.Write(BitConverter.GetBytes(body.Length), 0, 4);
        pipe.Write(body, 0, body.Length);
        pipe.Flush();
    }
}
