/*
 * Pulls song titles out of an ICY radio stream on a dedicated background thread. Start stops any
 * earlier reader, captures the current generation and launches Run. Run sends a GET with
 * Icy-MetaData: 1 and reads the icy-metaint header. It then loops over fixed-size audio blocks,
 * each followed by a length byte and a metadata block that ExtractStreamTitle parses. Stop and Run
 * share the gate lock, the registered response stream and the gen counter, so Stop can close a
 * blocked read and an outdated thread exits without reporting. The callback is invoked on the
 * reader thread, not on the caller's.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;

namespace MoodOn.Core
{
    /// <summary>Reads ICY (SHOUTcast) metadata (StreamTitle) from a live radio stream on a background thread.</summary>
    public sealed class IcyMetadataReader
    {
        private Action<string> onTitle;
        private Thread thread;
        /// <summary>
        /// Checked by the read loop and by ReadFull between reads; Start clears it again, so older
        /// threads rely on the gen check to end.
        /// </summary>
        private volatile bool stop;
        /// <summary>Bumped by every Stop; a thread started under an older value reports nothing and ends.</summary>
        private volatile int gen;
        private readonly object gate = new object();
        /// <summary>
        /// The stream the live thread is reading, guarded by gate; Stop closes it to unblock a
        /// pending Read.
        /// </summary>
        private Stream responseStream;
        /// <summary>
        /// Last reported title, used to suppress repeats; Start resets it so a new stream reports
        /// its first title even if it equals the previous stream's last one.
        /// </summary>
        private string lastTitle;

        public void Start(string streamUrl, Action<string> onTitle)
        {
            // Closing any previous stream first ends a Read still blocked on it; a thread still
            // connecting sees the bumped gen once its headers arrive, so the old thread exits.
            Stop();
            this.stop = false;
            this.lastTitle = null;
            this.onTitle = onTitle;
            int g = this.gen;
            // The generation is captured after Stop's bump and passed by value, so the thread
            // compares against its own snapshot.
            Thread t = new Thread(delegate() { Run(streamUrl, g); });
            t.IsBackground = true;
            t.Name = "MoodOn.Icy";
            this.thread = t;
            t.Start();
        }

        public void Stop()
        {
            // The lock orders this with Run's registration of its stream: either Run sees the new
            // gen and returns, or its stream is already registered and is closed here.
            lock (this.gate)
            {
                this.stop = true;
                this.gen++;
                try { if (this.responseStream != null) this.responseStream.Close(); } catch { }
                this.responseStream = null;
            }
        }

        private void Run(string url, int g)
        {
            HttpClient client = null;
            HttpResponseMessage response = null;
            Stream stream = null;
            try
            {
                client = new HttpClient();
                client.Timeout = TimeSpan.FromSeconds(10);
                client.DefaultRequestHeaders.ConnectionClose = false;
                HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Get, url);
                // Asks the server to interleave metadata blocks; without them no icy-metaint
                // header comes back and Run returns.
                req.Headers.TryAddWithoutValidation("Icy-MetaData", "1");
                req.Headers.TryAddWithoutValidation("User-Agent", "MoodOn/1.0");
                // ResponseHeadersRead returns once headers arrive, leaving the endless body to be
                // read as a stream.
                response = client.SendAsync(req, HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult();
                int metaint = 0;
                System.Collections.Generic.IEnumerable<string> vals;
                // Several header values are joined with commas, which int.TryParse then rejects,
                // leaving metaint at 0.
                string v = response.Headers.TryGetValues("icy-metaint", out vals) ? string.Join(",", vals) : null;
                if (!string.IsNullOrEmpty(v)) int.TryParse(v.Trim(), out metaint);
                // metaint is the number of audio bytes between metadata blocks; values outside
                // 1..65536 end the thread without any callback.
                if (metaint <= 0 || metaint > 65536) return; // not an ICY stream
                stream = response.Content.ReadAsStreamAsync().GetAwaiter().GetResult();
                lock (this.gate)
                {
                    // A Stop that ran while connecting has bumped gen; returning here lets finally
                    // dispose the stream.
                    if (g != this.gen) return;
                    this.responseStream = stream;
                }
                // Only used to skip the audio bytes; its contents are discarded.
                byte[] chunk = new byte[metaint];
                while (!this.stop && g == this.gen)
                {
                    if (!ReadFull(stream, chunk, chunk.Length)) return;
                    int lenByte = stream.ReadByte();
                    if (lenByte < 0) return;
                    // The length byte counts 16-byte units: 2 means 32 bytes of metadata, 0 means
                    // none in this block, and the maximum 255 gives 4080.
                    int metaLen = lenByte * 16;
                    if (metaLen > 0)
                    {
                        byte[] meta = new byte[metaLen];
                        if (!ReadFull(stream, meta, metaLen)) return;
                        string text = Encoding.UTF8.GetString(meta);
                        string title = ExtractStreamTitle(text);
                        // Rechecking gen right before the callback drops a title read just as Stop
                        // ran.
                        if (!string.IsNullOrEmpty(title) && title != this.lastTitle && g == this.gen)
                        {
                            this.lastTitle = title;
                            Action<string> cb = this.onTitle;
                            if (cb != null) cb(title);
                        }
                    }
                }
            }
            catch { /* silent: song text is auxiliary */ }
            finally
            {
                try { if (stream != null) stream.Dispose(); } catch { }
                try { if (response != null) response.Dispose(); } catch { }
                try { if (client != null) client.Dispose(); } catch { }
                // Clears the shared field only if it still holds this thread's stream, so an
                // exiting old thread cannot erase a newer thread's stream.
                lock (this.gate) { if (this.responseStream == stream) this.responseStream = null; }
            }
        }

        /// <summary>
        /// Example: "StreamTitle='Artist - Song';StreamUrl='';" gives "Artist - Song". Without a
        /// closing '; the rest of the text is taken; the result is trimmed, cut to 200 characters,
        /// and an empty result becomes null.
        /// </summary>
        public static string ExtractStreamTitle(string meta)
        {
            if (string.IsNullOrEmpty(meta)) return null;
            int i = meta.IndexOf("StreamTitle='", StringComparison.Ordinal);
            if (i < 0) return null;
            int start = i + "StreamTitle='".Length;
            int end = meta.IndexOf("';", start, StringComparison.Ordinal);
            if (end < 0) end = meta.Length;
            string t = meta.Substring(start, end - start).Trim();
            if (t.Length > 200) t = t.Substring(0, 200);
            return t.Length > 0 ? t : null;
        }

        /// <summary>
        /// Loops because Stream.Read may return fewer bytes than asked. Returns false at end of
        /// stream or when stop is set between reads, and the caller treats false as the end.
        /// </summary>
        private bool ReadFull(Stream s, byte[] buf, int count)
        {
            int read = 0;
            while (read < count)
            {
                if (this.stop) return false;
                int n = s.Read(buf, read, count - read);
                if (n <= 0) return false;
                read += n;
            }
            return true;
        }
    }
}
