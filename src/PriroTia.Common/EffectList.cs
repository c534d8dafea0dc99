using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace PriroTia.Common
{
    /// <summary>
    /// The effects of a pack, keyed by effect ID in the order they were added. In JSON it is an array of effects.
    /// </summary>
    [JsonArray]
    public class EffectList : IEnumerable<Effect>
    {
        private readonly Dictionary<string, Effect> _effects = new Dictionary<string, Effect>();
        private readonly List<string> _order = new List<string>();

        public EffectList(IEnumerable<Effect> effects) => AddRange(effects);

        public IEnumerable<string> Keys => _order;

        public bool TryGetValue(string id, out Effect effect) => _effects.TryGetValue(id, out effect);

        /// <summary>
        /// Adds the effect; an effect with the same ID replaces the earlier one in its place.
        /// </summary>
        public void Add(Effect effect)
        {
            if (!_effects.ContainsKey(effect.ID)) _order.Add(effect.ID);
            _effects[effect.ID] = effect;
        }

        public void AddRange(IEnumerable<Effect> effects)
        {
            foreach (Effect effect in effects) Add(effect);
        }

        public bool Remove(string id) => _effects.Remove(id) && _order.Remove(id);

        public IEnumerator<Effect> GetEnumerator()
        {
            foreach (string id in _order) yield return _effects[id];
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
