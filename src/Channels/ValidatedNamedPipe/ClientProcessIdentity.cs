/*
 * Identifies a client process by its id and creation time. Two values are equal, and hash alike,
 * only when both of these match, so FullPath and ModuleName play no part in equality.
 */
using System;
using System.IO;

namespace Torritix.Obviria.ServiceShell.Core.Channels.ValidatedNamedPipe {
    internal struct ClientProcessIdentity: IEquatable<ClientProcessIdentity> {
        public int Id { get; }

        public long CreationTime { get; }

        public string ModuleName { get; }

        public string FullPath { get; }

        public ClientProcessIdentity(string fullPath, int id, long creationTime) {
            FullPath = fullPath;
            Id = id;
            CreationTime = creationTime;
            // A path ending in "\bin\svc.exe" gives "svc.exe".
            ModuleName = Path.GetFileName(fullPath);
        }

        public bool Equals(ClientProcessIdentity other) {
            return Id == other.Id && CreationTime == other.CreationTime;
        }

        public override bool Equals(object obj) {
            if (obj is ClientProcessIdentity other) {
                return Equals(other);
            }
            return false;
        }

        public override int GetHashCode() {
            // The multiply-and-add wraps on overflow instead of throwing.
            unchecked {
                var hash = (17 * 31) + Id.GetHashCode();
                return (hash * 31) + CreationTime.GetHashCode();
            }
        }
    }
}
