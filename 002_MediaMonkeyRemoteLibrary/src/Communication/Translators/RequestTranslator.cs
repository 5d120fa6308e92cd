/*
 * Entry point for incoming network requests. Invalid requests are rejected. Communication versions
 * 5 to 12 get the MediaMonkey 4 client reply, and version 100 goes to a RequestTranslator_v7 that
 * is built once and then reused. Any other version is refused. After dispatch, a request left
 * unfinished gets a generic error reply. A shared list also holds pending server commands:
 * SendServerCommand queues them, HandleServerCommand asks the client for the oldest one, and
 * ServerCommandAnswered removes it by ID and runs its callback.
 */
using System;
using MediaMonkey_Remote_Library.Communication.Network;
using MediaMonkey_Remote_Library.MediaMonkey;
using NLog;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace MediaMonkey_Remote_Library.Communication.Translators
{
    public class RequestTranslator
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();

        private RequestTranslator_v7 _reqTrans7;
        private readonly Controller _controller;
        public event Action<JsonNetworkResponse> CommandOverride;

        private readonly List<ServerCommandHandler> _serverCommandQueue = new List<ServerCommandHandler>();
        public RequestTranslator(Controller controller)
        {
            _controller = controller;
        }

        public async Task Translate(NetworkRequest req)
        {
            logger.Debug("Got request: " + req);

            if (req.Valid == false)
            {
                // TooOldClient and InvalidClient are answered with an out-of-date reply that
                // carries the request's own version; any other invalid command gets a plain
                // invalid reply.
                switch (req.Command)
                {
                    case Commands.TooOldClient:
                    case Commands.InvalidClient:
                        logger.Warn("Request invalid; too old.");
                        req.ReplyClientOutOfDate(req.CommunicationVersion);
                        return;
                    default:
                        logger.Warn("Request invalid.");
                        req.ReplyInvalid();
                        return;
                }
            }

            switch (req.CommunicationVersion)
            {
                case 5:
                case 6:
                case 7:
                case 8:
                case 9:
                case 10:
                case 11:
                case 12:
                    req.ReplyMediaMonkey4Client();
                    break;
                case 100:
                    if (_reqTrans7 == null)
                    {
                        _reqTrans7 = new RequestTranslator_v7(_controller);
                        // Forwarding is wired only if the event has a subscriber when the v7
                        // translator is first built; once wired, the lambda reads the current
                        // event each time it fires.
                        if (CommandOverride != null)
                        {
                            _reqTrans7.CommandOverride += (s) => CommandOverride(s);
                        }
                    }
                    await _reqTrans7.Translate(req);
                    break;
                default:
                    logger.Warn("Request invalid (default).");
                    // Returns straight away, so the unfinished-request check below never adds a
                    // second reply for unknown versions.
                    req.ReplyInvalid("Too old server. Please update it.");
                    return;
            }
            // The fallback reply for a translator that returned without replying is wrapped so
            // that a failure while replying is logged and not rethrown. Exceptions from the v7
            // translator itself are not caught here.
            try
            {
                if (!req.Finished)
                {
                    req.ReplyError("Unknown error; translators didn't finish request.");
                }
            }
            catch (Exception e)
            {
                logger.Error(e, "Critical error while replying.");
            }
        }
        public void SendServerCommand(ServerCommandHandler scmd)
        {
            _serverCommandQueue.Add(scmd);
        }
        public void ServerCommandAnswered(string scid, NetworkRequest req)
        {
            // Matches by ID. Unknown or already-answered IDs do nothing, and a null Callback is
            // skipped.
            ServerCommandHandler scmdh = _serverCommandQueue.FirstOrDefault(p => p.ID == scid);
            if (scmdh != null)
            {
                _serverCommandQueue.Remove(scmdh);
                scmdh.Callback?.Invoke(req);
            }
        }

        public void HandleServerCommand(JsonNetworkResponse resp)
        {
            // Only the head of the queue is requested, and it stays queued until
            // ServerCommandAnswered removes it, so repeated calls ask for the same command again.
            var q = _serverCommandQueue.FirstOrDefault();
            if (q != null)
            {
                resp.AskForData(q.Command, q.ID);
            }
        }
    }
}
