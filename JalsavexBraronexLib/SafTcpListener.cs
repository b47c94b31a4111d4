/*
 * Accepts TCP clients on all local addresses and answers each one with a database query result.
 * The constructor starts the listener and a 100 ms timer. Each tick locks the listener and calls
 * pollConnectionRequests, which returns at once unless a client is waiting. For a waiting client
 * it logs the installed database providers, reads one request and has SafQuery.formatRequest fill
 * the reply text. It then sends that text in 4096-byte pieces followed by an end marker and always
 * closes the socket.
 */
using System;
using System.Timers;
using System.Data;
using System.Data.Common;
using System.Text;
using System.Net;
using System.Net.Sockets;

namespace Jalsavex.BraronexLib
{
  public class SafTcpListener
  {

    /// <summary>
    /// Used by the timer callback and the finalizer, and also the lock object that keeps two ticks
    /// from serving clients at once.
    /// </summary>
    private TcpListener d_listener;
    private int d_port;

    public SafTcpListener(int port)
    {
      Logger.Log(LogLevel.Info,  "Starting Braronex Database Service [port " + port + "]");
      IPAddress locAddr = IPAddress.Any;
      d_port = port;
      // Listening starts before the timer is created, so the first tick can already find queued
      // clients.
      d_listener = new TcpListener(locAddr, port);
      d_listener.Start();

      //Timer for polling
      System.Timers.Timer t = new System.Timers.Timer();
      t.Elapsed += new ElapsedEventHandler(DisplayTimeEvent);
      t.Interval = 100;
      t.Start();

      Logger.Log(LogLevel.Info,  "Service (SafTcpListener) started");
    }

    // Destructor
    ~SafTcpListener()
    {
      Logger.Log(LogLevel.Info,  "[" + this + "] Service (SafTcpListener) Closing");
      // Stops the listener when this object is finalized.
      d_listener.Stop();
    }

    public void DisplayTimeEvent(Object source, ElapsedEventArgs e)
    {
      // A tick that comes while another one still serves a client leaves the listener to it.
      if (!System.Threading.Monitor.TryEnter(d_listener)) { return; }
      try
      {
        // The carriage return rewrites the same console line on every tick.
        Console.Write("\r{0}", DateTime.Now);
        pollConnectionRequests();
      }
      finally { System.Threading.Monitor.Exit(d_listener); }
    }
    public void pollConnectionRequests()
    {
      Socket s = null;
      try
      {
        // Pending does not block, so AcceptSocket below runs only when a client is already queued.
        if (!d_listener.Pending())
        {
          return;
        }
        Logger.Log(LogLevel.Info," New Client found. Start querying database...");
        // Listing Database Providers Start ---------------------------------
        DataTable table = DbProviderFactories.GetFactoryClasses();
        Logger.Log(LogLevel.Info,"Factory has " + table.Rows.Count + " providers..");
        foreach (DataRow row in table.Rows)
        {
          foreach (DataColumn col in table.Columns)
            Logger.Log(LogLevel.Info, " - " + col + " " + row[col]);
        }
        // Listing Database Providers End ---------------------------------

        SafQuery query = new SafQuery();

        s = d_listener.AcceptSocket();
        Console.WriteLine(" ");
        Console.WriteLine("----------------------------------------------");
        Console.WriteLine("[" + DateTime.Now.ToString() + "] Connection accepted from " + s.RemoteEndPoint);
        Console.WriteLine("----------------------------------------------");
        // One Receive call reads at most 65535 bytes, and the request is the k bytes it returned,
        // decoded as ASCII.
        byte[] b = new byte[65535];
        int k = s.Receive(b);

        string recv = Encoding.ASCII.GetString(b, 0, k);
        string tableOut = "";
        Console.WriteLine("[" + DateTime.Now.ToString() + "] Received: " + recv);
        Logger.Log(LogLevel.Info,  "Received " + recv);


        // When formatRequest rejects the request, nothing is sent back and the client only sees
        // the socket close.
        if (!query.formatRequest(recv, ref tableOut))
        {
          Console.WriteLine(" !!!!!!!!!!!!!!!! Invalid Braronex Db query  [" + recv + "]");
          Logger.Log(LogLevel.Warning,  "ERROR - Invalid Braronex Database query " + recv);
          recv = "";
        }
        else
        {
          // Now send it back in piecies ....
          ASCIIEncoding asen = new ASCIIEncoding();
          int tcpPacketSize = 4096;
          int numberOfBytes = asen.GetByteCount(tableOut);
          // Upper bound on loop passes, checked below; for 10000 bytes it is 10000/4096 + 2 = 4.
          int numPackets = numberOfBytes / tcpPacketSize + 2;
          Console.WriteLine(" [SENDING TABLE] [" + recv + "][table size " + numberOfBytes + "][tcp packets [" + tcpPacketSize + "][" + numPackets + "]");
          Logger.Log(LogLevel.Info, " [SENDING TABLE] [" + recv + "][table size " + numberOfBytes + "][tcp packets [" + tcpPacketSize + "][" + numPackets + "]");

          int tcpNumber = numberOfBytes; // number of bytes left to send
          int start = 0; // start offset of current bytes left to send;
          int end = tcpPacketSize; // end offset of current bytes left to send;
          bool singlePacket = false;
          // A reply shorter than one piece goes out as the single slice 0 to its length. An empty
          // reply leaves end equal to start, so nothing is sent, not even the end marker.
          if (numberOfBytes < tcpPacketSize)
          {
            end = numberOfBytes;
            singlePacket = true;
          }
          if (end == start)
          {
            Logger.Log(LogLevel.Warning,  "SafTcpListener - End offset = Start Offset" );
          }
          else
          {
            Logger.Log(LogLevel.Info, " About to start sending Table");
            int bytes_sofar = 0;
            int i = 1; // packet counter;
            // Sends the slice from start to end, then moves both ahead by 4096, clamping end to
            // the length. For 10000 bytes the slices are 0-4096, 4096-8192, then 8192-10000, and
            // bytes_sofar reaches 10000.
            while (bytes_sofar < numberOfBytes)
            {
              Logger.Log(LogLevel.Info, " ---------- [" + i + "] -------------");
              bytes_sofar += end - start;
              // Substring counts characters and numberOfBytes counts ASCII bytes; ASCII uses one
              // byte per character, so the offsets match.
              String tosend = tableOut.Substring(start, end - start);
              Logger.Log(LogLevel.Info, "TcpPacket[" + i + "][" + start + "][" + end + "]:");
              Logger.Log(LogLevel.Info, " -- [number of bytes][" + numberOfBytes + "]");
              Logger.Log(LogLevel.Info, " -- [number of bytes left][" + tcpNumber + "]");
              Logger.Log(LogLevel.Info, " -- [bytes sent          ][" + bytes_sofar + "]");            
              Logger.Log(LogLevel.Info, " -- [is single packet] [" + singlePacket + "]");
              Logger.Log(LogLevel.Info, " " + tosend);
              Logger.Log("Sending buffer[" + asen.GetByteCount(tosend) + "]");
              s.Send(asen.GetBytes(tosend));
              i++;
              start = start + tcpPacketSize;
              end = end + tcpPacketSize;
              // Ends the loop once the next slice would start at or past the end of the text, as
              // after a single-piece reply.
              if (start >= numberOfBytes)
              {
                Logger.Log(LogLevel.Info," Start offset > Number of bytes [Setting while to END]" + start + " " + numberOfBytes);
                bytes_sofar = numberOfBytes;
              }
              if (end >= numberOfBytes)
              {
                Logger.Log(LogLevel.Info," Start offset > Number of bytes [Setting while to END]" + start + " " + numberOfBytes);
                end = numberOfBytes;
              }

              if (i > numPackets)
              {
                Logger.Log(LogLevel.Error," TcpListener - unending loop. Breaking!");
                break;
              }
            }

            // Sent after the last data slice to mark the reply's end, and only when at least one
            // slice was sent.
            String endOfQuery = ":end_of_query";
         
            Logger.Log(LogLevel.Info," Sending END packet [%s]" + endOfQuery);
            s.Send(asen.GetBytes(endOfQuery));
          }
        }

        Logger.Log(LogLevel.Info," -- Closing connection -- ");
        Console.WriteLine("Closing socket....");
        return;
      }
      finally
      {
        // Runs on every path, including the early return when no client is pending, where s is
        // still null.
        if (s != null) { s.Close(); }
      }
    }
  }
}
