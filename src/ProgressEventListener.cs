/*
 * Shows progress messages while an update runs. The constructor starts a background thread and
 * subscribes PutMessage to ProgressEvent.MessageHandler. PutMessage displays each message at once
 * on the raising thread, under the lock and only until disposal. The background thread takes queue
 * items through GetMessage and stops on a null entry, which SendStopMessage enqueues during
 * Dispose. Dispose runs once: it unsubscribes, stops the thread, closes the event and clears the
 * shell.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using Telbezo.Evdavia.Update.OsInterface;

namespace Telbezo.Evdavia.Update
{
    internal sealed class ProgressEventListener : IDisposable
    {
        public bool IsUpdate
        {
            get { return isUpdate; }
        }

        /// <summary>
        /// Guards the queue, the disposed flag and message display.
        /// </summary>
        private readonly object syncObject = new object();
        private readonly ManualResetEvent msgEvent = new ManualResetEvent(false);
        private readonly Queue<EventMessageArgs> queue = new Queue<EventMessageArgs>();
        private readonly Thread messageThread;
        private readonly bool isUpdate;
        private bool disposed;

        public ProgressEventListener(bool isUpdate)
        {
            this.isUpdate = isUpdate;
            messageThread = new Thread(() => MessageThread(this));
            messageThread.Start();
            ProgressEvent.MessageHandler += PutMessage;
        }

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// The disposed flag is set under the lock, so a second call finds it set and does nothing.
        /// </summary>
        private void Dispose(bool disposing)
        {
            bool doDispose = false;
            lock (syncObject)
            {
                if (!disposed)
                {
                    doDispose = true;
                    disposed = true;
                }
            }
            if (doDispose)
            {
                if (disposing)
                {
                    ProgressEvent.MessageHandler -= PutMessage;
                    SendStopMessage();
                    // Waits at most 10 seconds for the thread to reach the stop marker.
                    messageThread.Join(10 * 1000);
                    msgEvent.Close();
                    OsServicesInterface.ClearShell();
                }
            }
        }

        private void MessageThread(ProgressEventListener pel)
        {
            while (!disposed)
            {
                try
                {
                    var args = pel.GetMessage();
                    if (args == null)
                    {
                        break;
                    }
                    args.DisplayMessage(pel.IsUpdate);
                }
                catch (Exception e)
                {
                    // Any exception is logged and ends the thread.
                    UpdaterLog.Instance.AddLogEntry(UpdaterLogSeverityLevel.Error, "Error in MessageThread: " + e.Message);
                    break;
                }
            }
        }

        private void SendStopMessage()
        {
            lock (syncObject)
            {
                queue.Enqueue(null);
                msgEvent.Set();
            }
        }

        public void PutMessage(object sender, EventMessageArgs msg)
        {
            lock (syncObject)
            {
                if (!disposed)
                {
                    msg.DisplayMessage(IsUpdate);
                }
            }
        }

        /// <summary>
        /// Blocks until the queue has an item, waking on the event or after one second to check
        /// again. The event is reset when the last item is taken, so the next wait blocks until
        /// more data arrives.
        /// </summary>
        public EventMessageArgs GetMessage()
        {
            while (true)
            {
                lock (syncObject)
                {
                    if (queue.Count > 0)
                    {
                        if (queue.Count == 1)
                        {
                            msgEvent.Reset();
                        }
                        return queue.Dequeue();
                    }
                }
                msgEvent.WaitOne(1000, false);
            }
        }
    }
}
