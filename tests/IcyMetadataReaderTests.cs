using MoodOn.Core;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace MoodOn.Tests
{
    public class IcyMetadataReaderTests
    {
        private const int MetaInt = 64;

        /// <summary>Serves one ICY response on 127.0.0.1: headers, then audio and metadata blocks.</summary>
        private static string Serve(bool withMetaInt, string[] titles, ManualResetEventSlim headersGate = null)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var thread = new Thread(() =>
            {
                try
                {
                    using (TcpClient client = listener.AcceptTcpClient())
                    using (NetworkStream net = client.GetStream())
                    {
                        net.ReadAtLeast(new byte[4096], 1);
                        if (headersGate != null) headersGate.Wait();
                        string headers = "HTTP/1.0 200 OK\r\nContent-Type: audio/mpeg\r\n" + (withMetaInt ? "icy-metaint: " + MetaInt + "\r\n" : "") + "\r\n";
                        net.Write(Encoding.ASCII.GetBytes(headers));
                        foreach (string title in titles)
                        {
                            net.Write(new byte[MetaInt]);
                            byte[] meta = Encoding.UTF8.GetBytes("StreamTitle='" + title + "';StreamUrl='';");
                            int blocks = (meta.Length + 15) / 16;
                            var block = new byte[1 + blocks * 16];
                            block[0] = (byte)blocks;
                            meta.CopyTo(block, 1);
                            net.Write(block);
                        }
                        net.Write(new byte[MetaInt]);
                    }
                }
                catch (System.IO.IOException) { } // the reader hung up
                listener.Stop();
            });
            thread.IsBackground = true;
            thread.Start();
            return "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/stream";
        }

        [Fact]
        public void Start_ReportsEachNewTitleOnceInOrder()
        {
            string url = Serve(true, new[] { "A - Eins", "A - Eins", "B - 二" });
            var got = new List<string>();
            var done = new ManualResetEventSlim();
            var reader = new IcyMetadataReader();
            reader.Start(url, t => { lock (got) { got.Add(t); if (got.Count == 2) done.Set(); } });
            Assert.True(done.Wait(TimeSpan.FromSeconds(10)));
            Thread.Sleep(200);
            reader.Stop();
            lock (got) Assert.Equal(new[] { "A - Eins", "B - 二" }, got);
        }

        [Fact]
        public void Start_Again_StopsTheStreamStillAwaitingHeaders()
        {
            var gate = new ManualResetEventSlim();
            string slow = Serve(true, new[] { "Alt" }, gate);
            string url = Serve(true, new[] { "Neu" });
            var got = new List<string>();
            var done = new ManualResetEventSlim();
            var reader = new IcyMetadataReader();
            reader.Start(slow, t => { lock (got) got.Add(t); });
            reader.Start(url, t => { lock (got) got.Add(t); done.Set(); });
            Assert.True(done.Wait(TimeSpan.FromSeconds(10)));
            gate.Set();
            Thread.Sleep(500);
            reader.Stop();
            lock (got) Assert.Equal(new[] { "Neu" }, got);
        }

        [Fact]
        public void Start_WithoutMetaInt_GivesNoCallback()
        {
            string url = Serve(false, new[] { "A - Eins" });
            var called = new ManualResetEventSlim();
            new IcyMetadataReader().Start(url, t => called.Set());
            Assert.False(called.Wait(TimeSpan.FromSeconds(1)));
        }

        [Fact]
        public void ExtractStreamTitle_FollowsItsRules()
        {
            Assert.Equal("A - B", IcyMetadataReader.ExtractStreamTitle("StreamTitle='A - B';StreamUrl='';"));
            Assert.Equal("A - B", IcyMetadataReader.ExtractStreamTitle("StreamTitle='A - B  "));
            Assert.Null(IcyMetadataReader.ExtractStreamTitle("StreamTitle='  ';"));
            Assert.Null(IcyMetadataReader.ExtractStreamTitle("StreamUrl='x';"));
            Assert.Equal(new string('x', 200), IcyMetadataReader.ExtractStreamTitle("StreamTitle='" + new string('x', 300) + "';"));
        }
    }
}
