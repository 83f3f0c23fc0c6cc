// Stand-in for the engine's web request for audio (UnityEngine.Networking): reads a local file
// named by a file:// address and builds the clip from its header. PCM WAV is read from its
// "fmt " and "data" chunks, OGG Vorbis from its identification header and the granule position
// of its last page. Other formats, and missing files, end the request with an error.
using System;
using System.IO;
using System.Text;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        public Result result = Result.InProgress;
        public string error;
        internal string uri;
        internal AudioType type;
        internal AudioClip clip;

        // The file is read at once; the coroutine that yields it resumes on the next frame.
        public AsyncOperation SendWebRequest()
        {
            string path = uri.StartsWith("file://") ? uri.Substring("file://".Length) : uri;
            if (!File.Exists(path))
            {
                result = Result.ConnectionError;
                error = "Cannot open " + path + ": file not found";
            }
            else
            {
                try
                {
                    byte[] data = File.ReadAllBytes(path);
                    clip = type == AudioType.WAV ? ReadWav(data)
                        : type == AudioType.OGGVORBIS ? ReadOgg(data)
                        : throw new InvalidDataException("audio type " + type + " is not decoded here");
                    clip.name = Path.GetFileNameWithoutExtension(path);
                    result = Result.Success;
                }
                catch (Exception e) when (e is InvalidDataException || e is ArgumentException || e is IndexOutOfRangeException)
                {
                    result = Result.DataProcessingError;
                    error = "Cannot read " + path + ": " + e.Message;
                }
            }
            return new AsyncOperation { isDone = true };
        }

        // Releases the clip the request holds; one already handed on stays with its taker.
        public void Dispose() { clip = null; }

        static string Tag(byte[] d, int at) => Encoding.ASCII.GetString(d, at, 4);

        static AudioClip ReadWav(byte[] d)
        {
            if (d.Length < 12 || Tag(d, 0) != "RIFF" || Tag(d, 8) != "WAVE")
                throw new InvalidDataException("not a RIFF WAVE file");
            AudioClip clip = null;
            int blockAlign = 0;
            for (int at = 12; at + 8 <= d.Length; at += 8 + BitConverter.ToInt32(d, at + 4) + (BitConverter.ToInt32(d, at + 4) & 1))
            {
                string id = Tag(d, at);
                if (id == "fmt ")
                {
                    if (BitConverter.ToInt16(d, at + 8) != 1) throw new InvalidDataException("WAV is not PCM");
                    clip = new AudioClip { channels = BitConverter.ToInt16(d, at + 10), frequency = BitConverter.ToInt32(d, at + 12) };
                    blockAlign = BitConverter.ToInt16(d, at + 20);
                }
                else if (id == "data")
                {
                    if (clip == null || blockAlign <= 0) throw new InvalidDataException("WAV data before its format");
                    clip.samples = Math.Min(BitConverter.ToInt32(d, at + 4), d.Length - at - 8) / blockAlign;
                    return clip;
                }
            }
            throw new InvalidDataException("WAV has no data chunk");
        }

        static AudioClip ReadOgg(byte[] d)
        {
            if (d.Length < 28 || Tag(d, 0) != "OggS") throw new InvalidDataException("not an Ogg file");
            // The first packet follows the page header and its segment table.
            int packet = 27 + d[26];
            if (d[packet] != 1 || Encoding.ASCII.GetString(d, packet + 1, 6) != "vorbis")
                throw new InvalidDataException("Ogg stream is not Vorbis");
            var clip = new AudioClip { channels = d[packet + 11], frequency = BitConverter.ToInt32(d, packet + 12) };
            for (int at = d.Length - 27; at >= 0; at--)
            {
                if (Tag(d, at) != "OggS") continue;
                clip.samples = (int)BitConverter.ToInt64(d, at + 6);
                return clip;
            }
            throw new InvalidDataException("Ogg has no last page");
        }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) =>
            new UnityWebRequest { uri = uri, type = audioType };
    }

    public static class DownloadHandlerAudioClip
    {
        public static AudioClip GetContent(UnityWebRequest www) => www.clip;
    }
}
