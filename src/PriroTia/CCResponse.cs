/*
 * Replies sent back to the effect app as JSON. The timed variant starts its stopwatch when it is
 * built and measures its duration in milliseconds, and time spent paused is not counted.
 */
using Newtonsoft.Json;
using System.Diagnostics;

namespace PriroTia
{
    public class CCResponse
    {
        public int id { get; set; }
        public int type { get; set; }
        public int status { get; set; }

        public CCResponse(int _id, int _type, int _status)
        {
            id = _id;
            type = _type;
            status = _status;
        }
    }

    public class CCTimedResponse : CCResponse
    {
        public int duration { get; set; }
        
        /// <summary>
        /// Serialized with the reply: duration 5000 with 1200 ms elapsed gives 3800, and the value
        /// goes negative once time runs past the duration.
        /// </summary>
        public long timeRemaining => duration - timer.ElapsedMilliseconds;

        [JsonIgnore]
        public Stopwatch timer { get; }

        [JsonIgnore]
        public Action onFinished { get; set; }

        public CCTimedResponse(int _id, int _type, int _status, int _duration) : base(_id, _type, _status)
        {
            duration = _duration;
            timer = new Stopwatch();
            timer.Start();
        }

        public void Pause()
        {
            timer.Stop();
            status = (int)Connector.Status.Paused;
        }

        public void Resume()
        {
            timer.Start();
            status = (int)Connector.Status.Resumed;
        }

        public CCTimedResponse SetFinishedCallback(Action callback)
        {
            onFinished = callback;
            return this;
        }

        public bool CheckFinished()
        {
            // Looks only at elapsed time and not at status, so a caller has to skip paused effects
            // itself.
            bool result = timer.Elapsed.TotalMilliseconds >= duration;

            if(result)
            {
                status = (int)Connector.Status.Finished;
            }
            
            return result;
        }
    }
}
