//Stand-in for the update server that PhoebeUpdate names (download.example): not the real server.
//It serves the files of a folder over HTTP, answering the absolute-URL requests that a client
//sends through a proxy, so runs point the library at it with http_proxy=http://127.0.0.1:PORT.
//The URL's path maps to a file under the folder; a missing file is 404.
//Usage: mono UpdateServer.exe FOLDER PORT
using System;
using System.IO;
using System.Net;
using System.Threading;

namespace Com.Zenvalor.Phoebe.Stubs
{
    public class UpdateServer
    {
        public static void Main(string[] args)
        {
            Start(args[0], int.Parse(args[1]));

            Console.WriteLine("Serving " + Path.GetFullPath(args[0]) + " on port " + args[1]);

            Thread.Sleep(Timeout.Infinite);
        }

        //Mono's HttpListener takes proxy requests for any host only with the "*" prefix
        public static HttpListener Start(string sFolder, int iPort)
        {
            HttpListener clListener = new HttpListener();

            clListener.Prefixes.Add("http://*:" + iPort + "/");

            clListener.Start();

            Thread clThread = new Thread(() => Serve(clListener, sFolder));

            clThread.IsBackground = true;

            clThread.Start();

            return clListener;
        }

        private static void Serve(HttpListener clListener, string sFolder)
        {
            while (clListener.IsListening)
            {
                HttpListenerContext clContext;
                try
                {
                    clContext = clListener.GetContext();
                }
                catch (Exception e)
                {
                    return;
                }

                string sFile = Path.Combine(sFolder, Uri.UnescapeDataString(clContext.Request.Url.AbsolutePath).TrimStart('/'));

                if (File.Exists(sFile))
                {
                    byte[] blBody = File.ReadAllBytes(sFile);

                    clContext.Response.ContentLength64 = blBody.Length;

                    clContext.Response.OutputStream.Write(blBody, 0, blBody.Length);
                }
                else
                {
                    clContext.Response.StatusCode = 404;
                }
                clContext.Response.Close();
            }
        }
    }
}
