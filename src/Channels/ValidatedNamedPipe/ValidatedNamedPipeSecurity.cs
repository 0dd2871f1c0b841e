namespace Torritix.Obviria.ServiceShell.Core.Channels.ValidatedNamedPipe {
    using System;
    using System.IO;
    using System.IO.Pipes;
    using System.Security;
    using System.Security.Cryptography;

    /// <summary>
    /// Validated Named Pipe Channel security utilities. This class is intended for the exclusive use inside 
    /// validated Named Pipe Channel implementation.
    /// </summary>
    public static class ValidatedNamedPipeSecurity {

        /// <summary>
        /// Initialize the initial sequence number for server and client handshake.
        /// </summary>
        /// <returns>Initial sequence number for server and client handshake</returns>
        public static long InitSecurity() {
            // Draws from a cryptographic random source rather than System.Random.
            var rng = RandomNumberGenerator.Create();
            var randomBytes = new byte[8];
            rng.GetBytes(randomBytes);
            // Any of the 2^64 values can come out here, including zero and negative numbers.
            var initializationVector = BitConverter.ToInt64(randomBytes, 0);
            // The value is stored as its decimal string in a SecureString, and the plain long is
            // also returned to the caller, so both sides start from the same value.
            InitialSequence = FrameworkCore.SecureStringUtil.ConvertStringToSecureString(initializationVector.ToString());
            return initializationVector;
        }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is initialized.
        /// </summary>
        /// <value><c>true</c> if initialized; otherwise, <c>false</c>.</value>
        public static bool Initialized {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the initial sequence.
        /// </summary>
        /// <value>The initial sequence.</value>
        public static SecureString InitialSequence {
            get;
            set;
        }

        /// <summary>
        /// Computes the next sequence based on the current sequence. The intent for this method is to keep the change
        /// sufficiently small so that for a human observer it is small and obvious, nevertheless, computationally it is
        /// difficult to break. This will "hide" the change from casual perusers who might looking at memory block looking
        /// for patterns.
        /// </summary>
        /// <param name="currentSequence">Current message sequence number</param>
        /// <returns>Next message sequence number</returns>
        public static long ComputeNextSequence(long currentSequence) {
            // The step is always between 1 and 11. For example, 25 becomes 25 + (25 % 11 = 3) + 1
            // = 29, and -25 becomes -21. Math.Abs throws OverflowException when currentSequence is
            // long.MinValue.
            return currentSequence + (Math.Abs(currentSequence) % 11) + 1;
        }
    }
}
