/*
 * Declares a tracking contract: named events and errors with optional string-keyed payloads, plain
 * traces, a user update, and StartOp, which returns an IDisposable.
 */
using System;

namespace consoletasks
{
    public interface ICustomEvent
    {
        void TrackEvent(string name, System.Collections.Generic.Dictionary<string, string>? payload);
        void UpdateUser(string userId, int profileId);
        void TrackError(Exception error, System.Collections.Generic.Dictionary<string, string>? payload);
        void TrackError(Exception error);
        void TrackTrace(string name);
        IDisposable StartOp(string name);
    }
}
