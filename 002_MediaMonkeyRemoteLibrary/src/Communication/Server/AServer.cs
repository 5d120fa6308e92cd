/*
 * Runs each incoming request for derived servers: it stamps the reception time, handles requests
 * one at a time under a lock on the server instance, updates shared statistics and runs the
 * translation on a separate thread that is polled every 100 ms. Derived classes call
 * OnRequestReceived when a source delivers a request, and supply Kill.
 */
using MediaMonkey_Remote_Library.Communication.Network;
using NLog;
using System;
using System.Threading;

namespace MediaMonkey_Remote_Library.Communication.Server
{
    public abstract class AServer
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();

        public abstract void Kill();

        protected void OnRequestReceived(ISource source, NetworkRequest req)
        {
            req.ReceptionTime = DateTime.Now;
            lock (this)
            {
                // ReceptionTime is stamped before the lock, so this measures how long the request
                // waited behind earlier commands; a no-reply command that waited over 50 ms is
                // dropped instead of run late.
                if (req.NeedsNoReply && DateTime.Now.Subtract(req.ReceptionTime).TotalMilliseconds > 50)
                {
                    logger.Warn("Dropped quick command due to timeout.");
                    return;
                }
                logger.Debug("Got from " + req.Source?.ToString() + ": " + req?.ToString());
                MMRS.Instance.Stats.LastCommand = DateTime.Now;
                MMRS.Instance.Stats.BytesReceived += req.RequestLength;
                DateTime start = DateTime.Now;
                // The thread waits for the whole translation, so IsAlive stays true until the command
                // ends and the 60 s limit applies to all of it.
                Thread thread = new Thread(() =>
                {
                    req.Source = source;
                    MMRS.Instance.Translator.Translate(req).Wait();
                    logger.Debug("Finished handling command after " + DateTime.Now.Subtract(start).TotalMilliseconds + " ms.");
                });
                thread.Start();
                // The polling keeps the lock held, so the next request waits; after 60 s the
                // thread is aborted and gets an error reply unless it already answered.
                while (thread.IsAlive)
                {
                    Thread.Sleep(100);
                    if (DateTime.Now.Subtract(start).TotalSeconds > 60)
                    {
                        logger.Warn("KILLED command after " + DateTime.Now.Subtract(start).TotalMilliseconds + " ms.");
                        thread.Abort();
                        if (!req.Finished)
                        {
                            req.ReplyError("Command timeout error!", NetworkStatus.Failure);
                        }
                        break;
                    }
                }
            }
        }
    }
}
