using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text.Json;

namespace RDPConnManager.Data.Share;

/// <summary>Flags are orthogonal, not a priority order — reserving spare bits now is what keeps a password-locked
/// file openable by a build from after that feature lands.</summary>
[Flags] public enum ShareFlags : byte { None = 0, Plain = 1 }
