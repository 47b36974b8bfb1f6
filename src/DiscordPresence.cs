/*
 * Mirrors a running game process into Discord Rich Presence over Discord's local named pipe.
 * Follow confirms the pid and start time, then every 10 seconds connects if needed, derives a
 * status text from active TCP connections, and sends SET_ACTIVITY when the text changes or 60
 * seconds have passed. When the game exits, it clears the activity. Send and Receive frame each
 * message as an 8-byte header (opcode, then length, in machine byte order) followed by UTF-8 JSON.
 * Read and AwaitPipe limit each pipe operation to 2.2 seconds and turn failures into exceptions,
 * which Follow treats as a dropped connection.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;

static class DiscordPresence
{
    const string ApplicationId="YOUR_DISCORD_APPLICATION_ID";
    static readonly IPAddress PlayerServer=IPAddress.Parse("203.0.113.10");

    internal static void Follow(int gamePid,long startTicks)
    {
        // Matching the process name and the UTC start ticks stops a reused pid from being
        // followed. A pid that is gone or has exited lands in the catch clauses at the end.
        try{using(Process game=Process.GetProcessById(gamePid)){if(!string.Equals(game.ProcessName,"Engine",StringComparison.OrdinalIgnoreCase)||game.StartTime.ToUniversalTime().Ticks!=startTicks)return;
            NamedPipeClientStream pipe=null;string last=null;DateTime lastPublish=DateTime.MinValue;
            // These are Unix seconds. For example, a start at 00:01:00 UTC on 1970-01-01 gives 60.
            long started=(startTicks-new DateTime(1970,1,1).Ticks)/TimeSpan.TicksPerSecond;
            int managerPid=Process.GetCurrentProcess().Id;
            // After a reconnect, last is set to null so the state is published again on the new
            // pipe.
            try{while(!game.HasExited){try{if(pipe==null){pipe=Connect();last=null;}if(pipe!=null){var state=CurrentState();if(state!=last||(DateTime.UtcNow-lastPublish).TotalSeconds>=60){Publish(pipe,managerPid,started,state);last=state;lastPublish=DateTime.UtcNow;}}
                    }catch(IOException){if(pipe!=null)pipe.Dispose();pipe=null;}catch(TimeoutException){if(pipe!=null)pipe.Dispose();pipe=null;}
                    // The 10-second wait paces the loop and returns early, ending it, as soon as
                    // the game exits.
                    if(game.WaitForExit(10000))break;}
                // A null state sends a null activity, which clears the presence.
                if(pipe!=null){try{Publish(pipe,managerPid,started,null);}catch(IOException){}catch(TimeoutException){}}}finally{if(pipe!=null)pipe.Dispose();}
        }}catch(ArgumentException){}catch(InvalidOperationException){}catch(Win32Exception){}
    }

    static string CurrentState()
    {
        try
        {
            // Counts as connected only with an established TCP connection to exactly this address
            // on port 12001.
            bool inPlayerServer=IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections().Any(connection=>
                connection.State==TcpState.Established && connection.RemoteEndPoint.Port==12001 &&
                connection.RemoteEndPoint.Address.Equals(PlayerServer));
            return inPlayerServer?"Echo - Istanbul'a bağlı":"Oyun açık";
        }
        catch(NetworkInformationException)
        {
            return "Oyun açık";
        }
    }

    static NamedPipeClientStream Connect()
    {
        // Tries pipes discord-ipc-0 through discord-ipc-9, waiting 100 ms for each connection. A
        // pipe is kept only if the opcode 0 handshake reply contains "READY".
        for(int index=0;index<10;index++)
        {
            NamedPipeClientStream pipe=new NamedPipeClientStream(".","discord-ipc-"+index.ToString(CultureInfo.InvariantCulture),PipeDirection.InOut,PipeOptions.Asynchronous);
            bool keep=false;
            try
            {
                pipe.Connect(100);
                Send(pipe,0,new JavaScriptSerializer().Serialize(new{v=1,client_id=ApplicationId}));
                keep=Receive(pipe).Contains("\"READY\"");
                if(keep)return pipe;
            }
            catch(TimeoutException){}
            catch(IOException){}
            catch(UnauthorizedAccessException){}
            finally{if(!keep)pipe.Dispose();}
        }
        return null;
    }

    static void Publish(Stream pipe,int pid,long started,string state)
    {
        var activity=state==null?null:new{
            type=0,
            name="NorsaBex",
            state=state,
            timestamps=new{start=started},
            buttons=new[]{new{label="Web sitesi",url="https://game-portal.example/"}}
        };
        var frame=new{
            cmd="SET_ACTIVITY",
            args=new{pid=pid,activity=activity},nonce=Guid.NewGuid().ToString("N")
        };
        Send(pipe,1,new JavaScriptSerializer().Serialize(frame));
        // An ERROR reply becomes an IOException, so Follow drops the pipe and reconnects on its
        // next pass.
        if(Receive(pipe).Contains("\"ERROR\""))throw new IOException("Discord did not accept the activity.");
    }

    static void Send(Stream pipe,int opcode,string payload)
    {
        byte[] body=Encoding.UTF8.GetBytes(payload),frame=new byte[8+body.Length];
        Buffer.BlockCopy(BitConverter.GetBytes(opcode),0,frame,0,4);
        Buffer.BlockCopy(BitConverter.GetBytes(body.Length),0,frame,4,4);
        Buffer.BlockCopy(body,0,frame,8,body.Length);
        AwaitPipe(pipe.WriteAsync(frame,0,frame.Length));
    }

    static string Receive(Stream pipe)
    {
        // Reads at most three messages. Opcode 3 (ping) is echoed back as opcode 4, opcode 1 is
        // returned, and opcode 2 or a length outside 0 to 65536 throws. Other opcodes are skipped.
        for(int messages=0;messages<3;messages++)
        {
            byte[] header=Read(pipe,8);
            int opcode=BitConverter.ToInt32(header,0),length=BitConverter.ToInt32(header,4);
            if(length<0||length>65536||opcode==2)throw new IOException("Discord IPC ended.");
            string text=Encoding.UTF8.GetString(Read(pipe,length));
            if(opcode==3)Send(pipe,4,text);
            else if(opcode==1)return text;
        }
        throw new IOException("Discord IPC response was unexpected.");
    }

    static byte[] Read(Stream pipe,int count)
    {
        byte[] buffer=new byte[count];
        int done=0;
        // A single read may return fewer bytes than asked, so the loop continues until count bytes
        // arrive. A read of 0 means the pipe has closed.
        while(done<count)
        {
            Task<int> operation=pipe.ReadAsync(buffer,done,count-done);
            AwaitPipe(operation);
            int read=operation.Result;
            if(read==0)throw new IOException("Discord IPC disconnected.");
            done+=read;
        }
        return buffer;
    }

    static void AwaitPipe(Task operation)
    {
        // A timeout raises TimeoutException; a faulted read or write surfaces as
        // AggregateException and is rethrown as IOException.
        try{if(!operation.Wait(2200))throw new TimeoutException();}
        catch(AggregateException error){throw new IOException("Discord IPC disconnected.",error);}
    }
}
