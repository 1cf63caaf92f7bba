/*
 * Runs a background loop on the thread pool that reads whole files from disk into MemoryStreams.
 * Callers get the instance from GetActiveThread after Init, queue paths with RequestFile, and get
 * each result either through the optional callback or by polling ConsumeFulfillment with the same
 * path. RequestMutex guards the request queue along with TheThread and bShutDown, while
 * FulfillmentMutex guards the finished results. ShutDown sets the flag, and the loop exits once
 * the request queue is empty.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;

namespace GameWork.Streaming {

/// <summary>
/// A thread which asynchronously loads files from disk
/// </summary>
public class DiskReadThread
{
    public delegate void FinishedDelegate(Fulfillment fulfillment);


    /// <summary>
    /// Stream is null when the read failed. A default value, with null Filepath and bProcessed
    /// false, is what ConsumeFulfillment returns when nothing matches.
    /// </summary>
    public struct Fulfillment
    {
        public string Filepath;
        public MemoryStream Stream;
        public bool bProcessed;
    }

    private static DiskReadThread TheThread;
    private static bool bShutDown = false;
    private static Mutex RequestMutex = new Mutex();
    private static Mutex FulfillmentMutex = new Mutex();

    public static void Init()
    {
        Console.WriteLine("Starting DiskReadThread");

        RequestMutex.WaitOne();

        var newThread = new DiskReadThread();
        // The barrier keeps the instance's construction from being reordered after its publication
        // into TheThread.
        Thread.MemoryBarrier();

        TheThread = newThread;

        RequestMutex.ReleaseMutex();

    }

    public static DiskReadThread GetActiveThread()
    {
        RequestMutex.WaitOne();

        // Returns null after ShutDown or before Init, so callers must check the result.
        bool bValid = null != TheThread && !bShutDown;

        DiskReadThread meetsLocalRef = bValid ? TheThread : null;

        RequestMutex.ReleaseMutex();

        return meetsLocalRef;
    }



    public static void ShutDown()
    {
        RequestMutex.WaitOne();
        bShutDown = true;
        TheThread = null;
        RequestMutex.ReleaseMutex();
    }


    DynamicArray<Request> Requests = new DynamicArray<Request>(100);
    DynamicArray<Fulfillment> Fulfillments = new DynamicArray<Fulfillment>(100);


    struct Request
    {
        public string Filepath;
        public FinishedDelegate OnFinished;
    }

    /// <summary>
    /// Only Init creates an instance, so a single read loop runs per Init call.
    /// </summary>
    private DiskReadThread()
    {
        // Kickoff our thread
        ThreadPool.QueueUserWorkItem(DiskReadMain);
    }


    public void RequestFile(string filepath, FinishedDelegate onFinished = null)
    {
        RequestMutex.WaitOne();
        bool bShutDown2 = bShutDown;
        Requests.Add(new Request()
        {
            Filepath = filepath,
            OnFinished = onFinished
        });

        RequestMutex.ReleaseMutex();

        // The request is queued regardless; the warning is logged only after the mutex is
        // released.
        if(bShutDown2)
        {
            Logger.LogFailure("Request file read for " + filepath + " from disk read thread after it shut down");
        }

    }

    /// <summary>
    /// Paths match case-insensitively, and the first match is removed with RemoveNoOrder. With no
    /// match, the default Fulfillment is returned, so callers should test bProcessed before using
    /// it.
    /// </summary>
    public Fulfillment ConsumeFulfillment(string filepath)
    {
        Fulfillment fulfillment = new Fulfillment();

        FulfillmentMutex.WaitOne();

        for (int i = 0; i < Fulfillments.Count; i++)
        {
            if (StringHelpers.AreStringsEqualIgnoreCase(filepath, Fulfillments[i].Filepath))
            {
                fulfillment = Fulfillments[i];
                Fulfillments.RemoveNoOrder(i);
                break;
            }
        }

        FulfillmentMutex.ReleaseMutex();

        return fulfillment;
    }

    private void DiskReadMain(object dummy)
    {
        while (true)
        {

            Request request = new Request();

            RequestMutex.WaitOne();
            if (Requests.Count > 0)
            {
                // Requests are taken from index 0, so files are read in the order they were
                // requested.
                request = Requests[0];
                Requests.Remove(0);
            }
            RequestMutex.ReleaseMutex();


            // A null Filepath means the queue was empty, because the Request kept its default
            // value.
            if (request.Filepath == null)
            {
                // Shutdown is honoured only when the queue is empty, so requests that are already
                // pending are still served.
                if (bShutDown)
                {
                    // Requests is safe to access here, since we shouldn't
                    // have ever aborted while the mutex was held (meaning it was released)
                    break;
                }
                // Sleeps 1 ms while idle to avoid a busy spin.
                System.Threading.Thread.Sleep(1);
                continue;
            }

            // Process the request, finish successfully. 
            Fulfillment fulfillment = new Fulfillment();
            fulfillment.Filepath = request.Filepath;


            byte[] FileData = null;
            try
            {
                using (FileStream fs = new FileStream(request.Filepath, FileMode.Open, FileAccess.Read))
                {
                    FileData = new byte[fs.Length];
                    if (fs.Length > int.MaxValue)
                    {
                        throw new Exception("File " + request.Filepath + " too large for IO thread. Max size is " + int.MaxValue);
                    }
                    fs.Read(FileData, 0, (int)fs.Length);
                }
            } catch(Exception e)
            {
                // A failed read is logged but still posted, with a null Stream.
                Console.WriteLine("DiskReadThread: Error reading file '" + request.Filepath + "'");
                Console.WriteLine(e);
            }

            if(FileData != null)
                fulfillment.Stream = new MemoryStream(FileData);

            fulfillment.bProcessed = true;


            FulfillmentMutex.WaitOne();
            Fulfillments.Add(fulfillment);
            FulfillmentMutex.ReleaseMutex();



            // Call the callback, after we've gotten out of a mutex
            if(fulfillment.bProcessed)
            {
                // The callback runs on the pool thread after FulfillmentMutex is released. The
                // fulfillment also stays in Fulfillments until it is consumed.
                if (request.OnFinished != null)
                {
                    Thread.MemoryBarrier();
                    request.OnFinished(fulfillment);
                }
            }
        }

        // We're dead now, so clear the thread reference
        TheThread = null;
    }
}
}//ns GameWork.Streaming
