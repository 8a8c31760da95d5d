/*
 * Starts one reader stub on a background thread, connects a single shared class instance to its
 * port, and captures console output in Log. Call passes a URL to ProcessHttpApi and parses the
 * reply as JSON, and LogMark and LogSince let a test read only the output written after a point.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using BRIVOVAN;
using Xunit;

// クラスは状態を static に持つので、テストは一つずつ順に走らせる。
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    // 全テストで使うリーダー: このプロセスで動かすスタブと、クラスのインスタンス一つ。
    public static class Reader
    {
        public static readonly string[] Tags = { "E20000000000000000000001", "E20000000000000000000002", "E20000000000000000000003" };
        public static readonly StringWriter Log = new StringWriter();
        public static readonly RsClass_RWLU300x Api;
        public static readonly string Path;
        /// <summary>
        /// Counter that numbers the stub port paths, so each stub started in this process gets a
        /// new path.
        /// </summary>
        private static int stubs = 0;

        static Reader()
        {
            //クラスは受信ループとアクセスのループをスレッドプールで回し続けるので、
            //テストのスレッドもプールから来るこの2コアの機械では、プールに余裕を持たせる。
            ThreadPool.SetMinThreads(16, 16);
            Console.SetOut(Log);
            Api = new RsClass_RWLU300x();
            // StartStub returns only once the port path exists, so InitHttpApi below can open it.
            Path = StartStub(Tags);
            Api.InitHttpApi(Path);
        }

        // スタブを一つ起動して、そのポートのパスを返す。
        public static string StartStub(params string[] epcs)
        {
            string path = StubPath();
            // The port path goes first and the EPC strings follow it.
            string[] args = new[] { path }.Concat(epcs).ToArray();
            new Thread(() => ReaderStub.Program.Main(args)) { IsBackground = true }.Start();
            // Polls every 10 ms with no timeout, so if the path never appears this loop does not
            // end.
            while (!File.Exists(path))
            {
                Thread.Sleep(10);
            }
            return path;
        }

        // 何も答えないリーダーのポートを作って、そのパスを返す。
        public static string StartSilentStub()
        {
            string path = StubPath();
            // Only the constructor runs here, not Main, which leaves nothing answering on this
            // port.
            new ReaderStub.Program(new[] { path });
            return path;
        }

        private static string StubPath()
        {
            // The process id plus the counter keeps paths distinct. For example, process 4120 gets
            // reader-stub-4120-1, then reader-stub-4120-2.
            return System.IO.Path.Combine(System.IO.Path.GetTempPath(), "reader-stub-" + Environment.ProcessId + "-" + (++stubs));
        }

        // クラスを別のスタブのポートにつなぎ替える。
        public static void UseStub(string path)
        {
            // Closes whatever port is open before opening the new one.
            Call("/reader/module/099serial_close");
            Api.InitHttpApi(path);
        }

        public static JsonElement Call(string url)
        {
            string response = "";
            Api.ProcessHttpApi(url, ref response);
            return JsonDocument.Parse(response).RootElement;
        }

        public static string Get(this JsonElement json, string name)
        {
            return json.GetProperty(name).GetString();
        }

        public static string Message(string url)
        {
            return Call(url).Get("message");
        }

        public static int LogMark()
        {
            // Locks the object that Console.Out returns, so the length is not read while a console
            // write is in progress.
            lock (Console.Out)
            {
                return Log.GetStringBuilder().Length;
            }
        }

        public static string LogSince(int mark)
        {
            lock (Console.Out)
            {
                return Log.ToString().Substring(mark);
            }
        }
    }
}
