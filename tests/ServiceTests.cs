/*
 * Installs the database service from its build and starts, restarts and stops it through the
 * utility. It talks to the service over loopback TCP. Each test gets a fresh database from the
 * constructor. WhileStarted picks an unused port, starts the service on it, runs the test body and
 * always stops the service afterwards. Connect and Refused poll for roughly thirty seconds,
 * because the service opens and closes its port some time after the utility returns. Replies are
 * read until the service closes the connection.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Mono.Data.Sqlite;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// The database service, installed from its build and driven by the registry utility's
    /// -start, -stop and -restart, answering on a port of the test's own.
    /// </summary>
    public class ServiceTests : Support
    {
        /// <summary>
        /// Same header and row layout as the library's output; the NULL last column is empty, and
        /// the service adds ":end_of_query" after the table.
        /// </summary>
        private const string Doors =
            "braronex.doors:INT32,STRING,STRING,INT32,INT32,INT32,INT32,INT32:;1,S1,Front,2,3,4,5,;:end_of_query";

        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets the ImagePath of the built
        /// executable and a newly made database.
        /// </summary>
        public ServiceTests()
        {
            SetValue(@"SYSTEM\CurrentControlSet\Services\Jalsavex Braronex Database Service",
                "ImagePath", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "JalsavexBraronexService.exe"));
            LibraryTests.MakeDatabase();
        }

        private static int FreePort()
        {
            // Port 0 lets the OS choose a free loopback port, which is read back and released for
            // the service.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        // Sends the request without a newline and reads the reply until the service closes.
        private static string Ask(int port, string request)
        {
            using (TcpClient client = Connect(port))
            {
                NetworkStream stream = client.GetStream();
                // After 30 seconds without data the read throws instead of waiting forever on a
                // hung service.
                stream.ReadTimeout = 30000;
                byte[] bytes = Encoding.ASCII.GetBytes(request);
                stream.Write(bytes, 0, bytes.Length);
                MemoryStream reply = new MemoryStream();
                // CopyTo returns only when the service closes its end, so the reply holds
                // everything that was sent.
                stream.CopyTo(reply);
                return Encoding.ASCII.GetString(reply.ToArray());
            }
        }

        private static TcpClient Connect(int port)
        {
            // Up to 151 attempts with 200 ms between them, about 30 seconds; once tries reaches
            // 150 the filter is false and the SocketException escapes.
            for (int tries = 0; ; tries++)
            {
                try
                {
                    return new TcpClient("127.0.0.1", port);
                }
                catch (SocketException) when (tries < 150)
                {
                    Thread.Sleep(200);
                }
            }
        }

        private static bool Refused(int port)
        {
            // Returns true at the first refused connection, or false if the port still accepts
            // after 150 tries spaced 200 ms apart.
            for (int tries = 0; tries < 150; tries++)
            {
                try
                {
                    new TcpClient("127.0.0.1", port).Close();
                    Thread.Sleep(200);
                }
                catch (SocketException)
                {
                    return true;
                }
            }
            return false;
        }

        // Starts the service with the utility on a port of the test's own, and stops it at the end
        // even when an assertion fails.
        private static void WhileStarted(Action<int> test)
        {
            int port = FreePort();
            try
            {
                // The port is set and the service started in one utility run, so it comes up
                // listening there.
                RunUtility("-tcpport " + port + " -start");
                test(port);
            }
            finally
            {
                // Runs even when the body throws or has already stopped the service.
                RunUtility("-stop");
            }
        }

        [Fact]
        public void StartedServiceAnswersATableAndClosesOnAnUnknownRequest()
        {
            WhileStarted(port =>
            {
                Assert.Equal(Doors, Ask(port, "braronex.req.doors"));
                // An unknown request gets no data, only a closed connection.
                Assert.Equal("", Ask(port, "braronex.req.unknown"));
            });
        }

        [Fact]
        public void ATableOverTwoMegabytesArrivesWhole()
        {
            // 24 extra rows of 100,000 characters each come to 2.4 million characters, above two
            // megabytes.
            string name = new string('n', 100000);
            using (SqliteConnection connection = new SqliteConnection("Data Source=" + LibraryTests.MakeDatabase()))
            {
                connection.Open();
                for (int door = 2; door <= 25; door++)
                {
                    LibraryTests.Insert(connection, "ssDoors", door, "S", name, 2, 3, 4, 5, null);
                }
            }
            WhileStarted(port =>
            {
                string reply = Ask(port, "braronex.req.doors");
                // Row 2 must follow row 1 directly where the terminator used to be, so the start
                // of the reply is intact.
                Assert.StartsWith(Doors.Replace(":end_of_query", "2,S,"), reply);
                // The last row and the terminator must close the reply, so nothing was cut off in
                // between.
                Assert.EndsWith(";25,S," + name + ",2,3,4,5,;:end_of_query", reply);
            });
        }

        [Fact]
        public void RestartBringsTheServiceBackOnTheNewPort()
        {
            WhileStarted(port =>
            {
                // Proves the service was listening on the old port before the restart.
                Connect(port).Close();
                int newPort = FreePort();
                RunUtility("-tcpport " + newPort + " -restart");
                Assert.Equal(Doors, Ask(newPort, "braronex.req.doors"));
                Assert.True(Refused(port));
            });
        }

        [Fact]
        public void StopLeavesThePortClosed()
        {
            WhileStarted(port =>
            {
                Connect(port).Close();
                // Stopped inside the body, so the stop in WhileStarted's finally runs a second
                // time.
                RunUtility("-stop");
                Assert.True(Refused(port));
            });
        }
    }
}
