/*
 * Maps string keys to SpamStatsItem entries; the setter allows the whole dictionary to be
 * replaced.
 */
using System.Collections.Generic;

namespace taldalio.data;

public interface IServerStats {
    Dictionary<string, SpamStatsItem> SpamStats { get; set; }
}
