/*
 * Immutable pairing of a jump-list AutomaticDestination with a DateTime, both fixed at
 * construction and exposed through read-only properties, so the two travel together as one value.
 */
using System;
using JumpList.Automatic;

namespace Plugins.CustomTitle
{
  public class AutomaticDestinationWithTimestamp
  {
    private readonly AutomaticDestination _automaticDestination;
    private readonly DateTime _timestamp;
    
    public AutomaticDestination AutomaticDestination => _automaticDestination;

    public DateTime Timestamp => _timestamp;

    public AutomaticDestinationWithTimestamp(AutomaticDestination automaticDestination, DateTime timestamp)
    {
      _automaticDestination = automaticDestination;
      _timestamp = timestamp;
    }
  }
}
