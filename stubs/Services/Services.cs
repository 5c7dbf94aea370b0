// Stand-in for Unity Gaming Services (Core, Authentication, Relay), written for this project: set-up
// succeeds locally, and every call to the cloud fails as it does when the service cannot be reached.
using System;
using System.Threading.Tasks;
using Unity.Networking.Transport.Relay;
using Unity.Services.Core;

namespace Unity.Services.Core
{
    public enum ServicesInitializationState { Uninitialized, Initializing, Initialized }

    public class InitializationOptions { }

    public class RequestFailedException : Exception
    {
        public RequestFailedException(string message) : base(message) { }
        internal static string Unreachable(string service) => $"{service}: service unreachable (no connection to Unity Gaming Services).";
    }

    public static class UnityServices
    {
        public static ServicesInitializationState State { get; private set; }
        public static Task InitializeAsync(InitializationOptions options = null)
        {
            // Options are ignored, and the state becomes Initialized at once without passing
            // through Initializing.
            State = ServicesInitializationState.Initialized;
            return Task.CompletedTask;
        }
    }
}

namespace Unity.Services.Authentication
{
    public class AuthenticationException : RequestFailedException
    {
        public AuthenticationException(string message) : base(message) { }
    }

    public static class AuthenticationExtensions
    {
        /// <summary>
        /// The profile is ignored and the options come back unchanged, unlike Unity Gaming
        /// Services, where this selects the sign-in profile.
        /// </summary>
        public static InitializationOptions SetProfile(this InitializationOptions options, string profile) => options;
    }

    public class AuthenticationService
    {
        public static AuthenticationService Instance { get; } = new AuthenticationService();
        public bool IsSignedIn => false;
        public Task SignInAnonymouslyAsync() => Task.FromException(
            new AuthenticationException(RequestFailedException.Unreachable("Authentication")));
    }
}

namespace Unity.Services.Relay
{
    using Unity.Services.Relay.Models;

    public class RelayServiceException : RequestFailedException
    {
        public RelayServiceException(string message) : base(message) { }
    }

    public class RelayService
    {
        public static RelayService Instance { get; } = new RelayService();
        static Task<T> Fail<T>() => Task.FromException<T>(
            new RelayServiceException(RequestFailedException.Unreachable("Relay")));
        public Task<Allocation> CreateAllocationAsync(int maxConnections, string region = null) => Fail<Allocation>();
        public Task<string> GetJoinCodeAsync(Guid allocationId) => Fail<string>();
        public Task<JoinAllocation> JoinAllocationAsync(string joinCode) => Fail<JoinAllocation>();
    }
}

namespace Unity.Services.Relay.Models
{
    public class Allocation { public Guid AllocationId { get; set; } }
    public class JoinAllocation { }

    public static class AllocationUtils
    {
        public static RelayServerData ToRelayServerData(this Allocation allocation, string connectionType) => default;
        public static RelayServerData ToRelayServerData(this JoinAllocation allocation, string connectionType) => default;
    }
}
