/*
 * Connects to an effect app over TCP and serves its requests on a background thread. Each incoming
 * JSON message ends in a zero byte; its "code" selects a handler registered in Start, and the
 * handler's CCResponse is serialized and written back with the same terminator. Handlers that
 * answer Queue are stored and rerun on every pass of the loop until they succeed, and timed
 * responses stay in ActiveTimedEffects until their duration ends, when their callback runs and a
 * Finished status goes out. Start must run first, since it opens the stream every write uses;
 * Shutdown ends the loop.
 */
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using PriroTia.Entities.Enemies;
using PriroTia.Menus;

namespace PriroTia
{
    public class Connector
    {
        /// <summary>
        /// Serialized as integers in the status field, so Paused goes out as 6; incoming requests
        /// carry one of these values in "type".
        /// </summary>
        public enum Status
        {
            Success = 0,
            Failure = 1,
            Unavailable = 2,
            Retry = 3,
            Queue = 4,
            Running = 5,
            Paused = 6,
            Resumed = 7,
            Finished = 8,
            GameUpdate = 253,
            KeepAlive = 255
        }

        /// <summary>
        /// Set by Start after connecting and cleared first by Shutdown; the listener loop runs only
        /// while it is true and ends at its next check once it turns false.
        /// </summary>
        public bool IsRunning;

        public Thread ListenerThread;

        public TcpClient Client;
        public NetworkStream Stream;

        // Events
        public event EventHandler OnShutdown;

        // Effects and their handlers, by code
        public Dictionary<string, Func<int, CCResponse>> Effects = new Dictionary<string, Func<int, CCResponse>>();

        private readonly string IP;

        private readonly int Port;

        /// <summary>
        /// Timed responses still counting down; every read and change of this list in the code here
        /// happens under Sync.
        /// </summary>
        public List<CCTimedResponse> ActiveTimedEffects = new List<CCTimedResponse>();

        /// <summary>
        /// Effects whose handler answered Queue; the listener loop reads and changes this list
        /// without taking Sync.
        /// </summary>
        public List<CCQueue> QueuedEffects = new List<CCQueue>();

        // Held by the listener thread and the game thread around ActiveTimedEffects and the stream writes.
        private readonly object Sync = new object();

        /// <summary>
        /// Only stores the address; nothing connects until Start.
        /// </summary>
        public Connector(string ip, int port)
        {
            IP = ip;
            Port = port;
        }

        public void Start()
        {
            try
            {
                // Attempt a connection to the specified IP and port
                Client = new TcpClient(IP, Port);

                // Get the stream of data thats being transmitted
                Stream = Client.GetStream();

                // Set that the connection is running
                IsRunning = true;

                // Register each Effect with our name and a function call
                RegisterTrigger("spawn_flys", (id) =>
                {
                    // Spawn handlers answer Queue when no game is running or the player is dead,
                    // so the loop retries them later instead of failing them.
                    if (Manager.HasState(GameState.InGame) && Manager.Player.Alive)
                    {
                        Manager.SpawnEnemy(EnemyType.Fly, 10);
                        return new CCResponse(id, 0, (int)Status.Success);
                    }
                    else
                        return new CCResponse(id, 0, (int)Status.Queue);
                });
                RegisterTrigger("spawn_botflys", (id) =>
                {
                    if (Manager.HasState(GameState.InGame) && Manager.Player.Alive)
                    {
                        Manager.SpawnEnemy(EnemyType.BotFly, 10);
                        return new CCResponse(id, 0, (int)Status.Success);
                    }
                    else
                        return new CCResponse(id, 0, (int)Status.Queue);
                });
                RegisterTrigger("spawn_bombspider", (id) =>
                {
                    if (Manager.HasState(GameState.InGame) && Manager.Player.Alive)
                    {
                        Manager.SpawnEnemy(EnemyType.BombSpider, 10);
                        return new CCResponse(id, 0, (int)Status.Success);
                    }
                    else
                        return new CCResponse(id, 0, (int)Status.Queue);
                });
                RegisterTrigger("spawn_bossfly", (id) =>
                {
                    if (Manager.HasState(GameState.InGame) && Manager.Player.Alive)
                    {
                        Manager.SpawnEnemy(EnemyType.BossFly, 1);
                        return new CCResponse(id, 0, (int)Status.Success);
                    }
                    else
                        return new CCResponse(id, 0, (int)Status.Queue);
                });
                RegisterTrigger("revive", (id) =>
                {
                    // Revive works the other way round: it needs a dead player, and otherwise it
                    // fails rather than queuing.
                    if (Manager.HasState(GameState.InGame) && !Manager.Player.Alive)
                    {
                        Manager.Player.Revive();
                        return new CCResponse(id, 0, (int)Status.Success);
                    }
                    else
                        return new CCResponse(id, 0, (int)Status.Failure);
                });
                RegisterTrigger("player_slow_down", (id) =>
                {
                    // Applied only when Manager.PlayerSpeedModifier is false; the handler returns
                    // a 5000 ms timed response whose callback sets the scale back to 1 when the
                    // loop sees it finish.
                    if (Manager.HasState(GameState.InGame) && Manager.Player.Alive && !Manager.PlayerSpeedModifier)
                    {
                        Manager.PlayerSpeedScale = 0.5f;
                        return new CCTimedResponse(id, 0, (int)Status.Running, 5000).SetFinishedCallback(() =>
                        {
                            Manager.PlayerSpeedScale = 1;
                        });
                    }

                    return new CCResponse(id, 0, (int)Status.Failure);
                });
                RegisterTrigger("player_speed_up", (id) =>
                {
                    if (Manager.HasState(GameState.InGame) && Manager.Player.Alive && !Manager.PlayerSpeedModifier)
                    {
                        Manager.PlayerSpeedScale = 2f;
                        return new CCTimedResponse(id, 0, (int)Status.Running, 5000).SetFinishedCallback(() =>
                        {
                            Manager.PlayerSpeedScale = 1;
                        });
                    }
                    return new CCResponse(id, 0, (int)Status.Failure);
                });
                RegisterTrigger("enemies_slow_down", (id) =>
                {
                    if (Manager.HasState(GameState.InGame) && Manager.Player.Alive && !Manager.EnemySpeedModifier)
                    {
                        // The enemy speed effects follow the same pattern, guarded by
                        // Manager.EnemySpeedModifier.
                        Manager.EnemySpeedScale = 0.5f;
                        return new CCTimedResponse(id, 0, (int)Status.Running, 5000).SetFinishedCallback(() =>
                        {
                            Manager.EnemySpeedScale = 1;
                        });
                    }
                    return new CCResponse(id, 0, (int)Status.Failure);
                });
                RegisterTrigger("enemies_speed_up", (id) =>
                {
                    if (Manager.HasState(GameState.InGame) && Manager.Player.Alive && !Manager.EnemySpeedModifier)
                    {
                        Manager.EnemySpeedScale = 1.35f;
                        return new CCTimedResponse(id, 0, (int)Status.Running, 5000).SetFinishedCallback(() =>
                        {
                            Manager.EnemySpeedScale = 1;
                        });
                    }
                    return new CCResponse(id, 0, (int)Status.Failure);
                });
                RegisterTrigger("nuke", (id) =>
                {
                    if (Manager.HasState(GameState.InGame) && Manager.Player.Alive)
                    {
                        Manager.DropNuke();
                        return new CCResponse(id, 0, (int)Status.Success);
                    }
                    return new CCResponse(id, 0, (int)Status.Failure);
                });

                // Start the thread that makes the connection
                ListenerThread = new Thread(Update);
                // From here on, the listener thread and whatever calls PauseEffects and
                // ResumeEffects use the same list and stream, each under Sync.
                ListenerThread.Start();
            }
            catch (Exception ex)
            {
                // Any failure while connecting or registering ends up here; Shutdown returns at
                // once if IsRunning was never set.
                Logger.ErrorLog("Error: " + ex.Message);

                // Attempt to shutdown the connection
                Shutdown();
            }
        }

        // call this in places to register effects that can be triggered by the plugin
        public void RegisterTrigger(string code, Func<int, CCResponse> func)
        {
            // Dictionary.Add throws ArgumentException for a code that is already registered;
            // inside Start that exception is caught and logged, and it leads to Shutdown.
            Effects.Add(code, func);
        }

        public void Shutdown()
        {
            // if the connection already is shutdown, no need to do anything
            if (!IsRunning)
                return;

            // Cleared before the stream is closed, so the loop ends at its next check, and the
            // catch in Update sees false and neither shuts down nor logs a second time.
            IsRunning = false;
            // Nothing can be reported any more, so Pause/ResumeEffects must not write to the closed stream.
            lock (Sync)
                ActiveTimedEffects.Clear();

            if (Stream != null)
            {
                Stream.Close();
                Stream.Dispose();
            }

            Client?.Close();

            // invoke shutdown event
            OnShutdown?.Invoke(this, EventArgs.Empty);
        }

        private void Send(string json)
        {
            // Messages go out as ASCII plus one zero byte, so "{}" becomes the bytes 7B 7D 00;
            // characters outside ASCII are encoded as '?'.
            byte[] data = Encoding.ASCII.GetBytes(json);
            byte[] dataToSend = new byte[data.Length + 1];
            Buffer.BlockCopy(data, 0, dataToSend, 0, data.Length);
            dataToSend[data.Length] = 0;

            // The lock keeps each message one uninterrupted write; C# locks are reentrant, so Send
            // also works when PauseEffects, ResumeEffects or the timed-effect check already holds
            // Sync.
            lock (Sync)
            {
                Stream.Write(dataToSend, 0, dataToSend.Length);
                Stream.Flush();
            }
        }

        public void PauseEffects()
        {
            lock (Sync)
            {
                // Each timed effect's stopwatch is stopped and its status 6 is reported, so
                // timeRemaining stays frozen until ResumeEffects.
                foreach (CCTimedResponse timedResponse in ActiveTimedEffects)
                {
                    timedResponse.Pause();
                    string response = JsonConvert.SerializeObject(timedResponse);
                    Logger.InfoLog(response);

                    Send(response);
                }
            }
        }

        public void ResumeEffects()
        {
            lock (Sync)
            {
                foreach (CCTimedResponse timedResponse in ActiveTimedEffects)
                {
                    // Restarts the stopwatch and reports status 7; the loop treats Resumed the
                    // same as Running when checking whether an effect has ended.
                    timedResponse.Resume();
                    string response = JsonConvert.SerializeObject(timedResponse);
                    Logger.InfoLog(response);

                    Send(response);
                }
            }
        }

        /// <summary>
        /// Listener loop: finishes timed effects, retries the queue, then handles one message from the
        /// app, repeating until IsRunning is false.
        /// </summary>
        private void Update()
        {
            if (!IsRunning)
            {
                ListenerThread?.Join();
                return;
            }

            try
            {
                // A single read takes at most 1024 bytes, so a longer message is put together in
                // pending over several passes.
                byte[] data = new byte[1024];
                // What has been read but not yet handled: whole messages and a partial one at the end.
                string pending = "";
                while (IsRunning)
                {
                    // Check Running Timed Responses
                    lock (Sync)
                    {
                        for(int i = 0; i < ActiveTimedEffects.Count; i++)
                        {
                            CCTimedResponse ccTimedResponse = ActiveTimedEffects[i];

                            // A paused effect (status 6) is skipped here; it is checked again once it is
                            // Running or Resumed.
                            if ((ccTimedResponse.status == (int)Status.Running || ccTimedResponse.status == (int)Status.Resumed) && ccTimedResponse.CheckFinished())
                            {
                                // The callback runs on the listener thread, before the Finished
                                // status is serialized and sent.
                                ccTimedResponse.onFinished?.Invoke();

                                string responseJson = JsonConvert.SerializeObject(ccTimedResponse);
                                Logger.InfoLog(responseJson);

                                Send(responseJson);

                                // Removed after sending, so each effect is reported finished once.
                                ActiveTimedEffects.Remove(ccTimedResponse);
                            }
                        }
                    }

                    // Check Queued effects
                    for (int i = 0; i < QueuedEffects.Count; i++)
                    {
                        CCQueue ccEffect = QueuedEffects[i];

                        CCResponse ccResponse = null;
                        if (Effects.TryGetValue(ccEffect.code, out var action))
                        {
                            ccResponse = action(ccEffect.id);
                        }

                        // Only a non-null result with status Success is sent and dropped from the
                        // queue; any other status, Queue again included, leaves the entry to rerun
                        // its handler on the next pass.
                        if (ccResponse != null && (ccResponse == null || ccResponse.status == (int)Status.Success))
                        {
                            string responseJson = JsonConvert.SerializeObject(ccResponse);
                            Logger.InfoLog(responseJson);

                            Send(responseJson);

                            QueuedEffects.Remove(ccEffect);
                        }
                    }

                    // Check for anything sent from the app, or a whole message left from an earlier read
                    if (Stream.DataAvailable || pending.Contains('\0'))
                    {
                        // Get the data passed in
                        int bytes = Stream.DataAvailable ? Stream.Read(data, 0, data.Length) : 0;
                        // Read returns however many bytes have arrived; when nothing is waiting
                        // but pending already holds a whole message, zero bytes are added and that
                        // message is handled.
                        pending += Encoding.ASCII.GetString(data, 0, bytes);
                        // Each message ends in a zero byte; one is handled per pass, and a partial one
                        // waits for the rest.
                        int end = pending.IndexOf('\0');
                        if (end >= 0)
                        {
                            string message = pending.Substring(0, end);
                            // For pending "A\0B" the message is "A", and "B" stays until later
                            // reads complete it.
                            pending = pending.Substring(end + 1);
                            Logger.DebugLog(message);

                            // we convert the JSON Object that is sent by the app into a C# object
                            JObject request = JObject.Parse(message);

                            // JObject.Parse throws on malformed JSON, and a missing "type" or "id"
                            // makes these lookups throw; either one ends the loop through the
                            // catch below.
                            if (request["type"].ToObject<Status>() == Status.GameUpdate)
                            {
                                // Game updates are answered with the request's id and status 253,
                                // and no handler is called.
                                CCResponse gameUpdateResponse = new CCResponse(request["id"].ToObject<int>(), 0, (int)Status.GameUpdate);

                                string ccResponseResult = JsonConvert.SerializeObject(gameUpdateResponse);
                                Logger.InfoLog(ccResponseResult);

                                Send(ccResponseResult);
                            }
                            else
                            {
                                CCResponse responseResult = null;

                                var code = request["code"];
                                int id = request["id"].ToObject<int>();

                                if (code != null)
                                {
                                    // Acquire our response and call the effect with the Id; an unknown code fails
                                    responseResult = Effects.TryGetValue(code.ToObject<string>(), out var effect) ? effect(id) : new CCResponse(id, 0, (int)Status.Failure);

                                    if (responseResult != null)
                                    {
                                        // Any status other than Failure, Queue and Running
                                        // included, counts as the first effect: it shows the main
                                        // menu's "start" element and, in game, clears the
                                        // FirstEffect dimming once.
                                        if (responseResult.status != (int)Status.Failure)
                                        {
                                            if (!MainMenu.SentFirstEffect)
                                            {
                                                MainMenu.SentFirstEffect = true;
                                                MainMenu.Elements["start"].Visible = true;
                                            }

                                            if (Manager.HasState(GameState.InGame) && !Manager.SentFirstEffect)
                                            {
                                                Manager.SentFirstEffect = true;
                                                if (Manager.HasState(GameState.FirstEffect))
                                                {
                                                    // unset state
                                                    Manager.UnsetState(GameState.FirstEffect);
                                                    
                                                    // unfade the game
                                                    HUD.SetDimmer(0, 7);
                                                }
                                            }
                                        }
                                        
                                        // Write the result back to the App
                                        if(responseResult.status == (int)Status.Queue)
                                        {
                                            // The queue entry keeps the response id, which the
                                            // handlers here copy from the request, and the app is
                                            // still told status 4 right away.
                                            QueuedEffects.Add(new CCQueue(code.ToObject<string>(), responseResult.id));
                                        }
                                        string ccResponseResult = "";

                                        if(responseResult is CCTimedResponse)
                                        {
                                            CCTimedResponse ccTimedResponse = responseResult as CCTimedResponse;
                                            // Added under Sync before the Running reply is sent,
                                            // so the finish check on a later pass will see it.
                                            lock (Sync)
                                                ActiveTimedEffects.Add(ccTimedResponse);
                                            ccResponseResult = JsonConvert.SerializeObject(ccTimedResponse);
                                        }
                                        else
                                        {
                                            ccResponseResult = JsonConvert.SerializeObject(responseResult);

                                        }

                                        Logger.InfoLog(ccResponseResult);

                                        Send(ccResponseResult);
                                    }
                                }
                                else
                                {
                                    // A message without a code, such as a keep-alive, gets no reply and
                                    // the loop goes on.
                                    continue;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception while still running, such as a parse error or a dropped connection,
                // shuts the connection down and ends the thread; after a Shutdown from elsewhere,
                // the resulting read failure is ignored.
                if (IsRunning)
                {
                    Shutdown();
                    Logger.ErrorLog(ex.Message);
                }
            }
        }
    }
}
