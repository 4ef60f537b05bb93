/*
 * Routes JSON discovery commands to sessions kept in one dictionary keyed by discovery id. A
 * server discovery needs two calls in order: prepare registers a session, then start fills in the
 * server URLs and credential and starts it. A package discovery is created and started by one
 * call, and progress reports are served for either kind. Each entry point parses and validates its
 * message first, so a wrong command throws before the dictionary is touched.
 */
using System;
using System.Collections.Generic;


namespace Obrotro.Service.PackageDiscovery
{
    /// <summary>
    /// Facade responsible for performing the various discovery operations
    /// </summary>
    internal class DiscoveryManager
    {
        /// <summary>
        /// Nothing in this class removes entries, so an id already used for prepare or package
        /// start is rejected if sent again for either.
        /// </summary>
        private readonly Dictionary<Guid, DiscoverySession> DiscoverySessions =
            new Dictionary<Guid, DiscoverySession>();

        public PrepareAppVServerDiscoveryResult PrepareAppVServerDiscovery(string commandMessage)
        {
            var commandMessageObject = PrepareAppVServerDiscoveryMessage.Create(commandMessage);
            if (DiscoverySessions.ContainsKey(commandMessageObject.DiscoveryId))
            {
                throw new InvalidOperationException(
                    "The Discovery Manager is already running a discovery with the id '" + commandMessageObject.DiscoveryId);
            }

            var preparedSession = AppVServerDiscoverySession.Prepare(commandMessageObject);
            DiscoverySessions.Add(preparedSession.DiscoveryId, preparedSession);
            return new PrepareAppVServerDiscoveryResult(preparedSession);
        }

        /// <summary>
        /// Works only on a session registered by PrepareAppVServerDiscovery; the cast throws
        /// InvalidCastException when the id belongs to a package discovery session. Values from
        /// this message overwrite the session's before StartDiscovery runs.
        /// </summary>
        public StartDiscoveryResult StartAppVServerDiscovery(string commandMessage)
        {
            var commandMessageObject = StartAppVServerDiscoveryMessage.Create(commandMessage);
            if (DiscoverySessions.ContainsKey(commandMessageObject.DiscoveryId))
            {
                var appVDiscoverySession = (AppVServerDiscoverySession) DiscoverySessions[commandMessageObject.DiscoveryId];
                appVDiscoverySession.CommandName = commandMessageObject.CommandName;
                appVDiscoverySession.ManagementServerUrl = commandMessageObject.ManagementServerUrl;
                appVDiscoverySession.PublishingServerUrl = commandMessageObject.PublishingServerUrl;
                appVDiscoverySession.Credential = commandMessageObject.Credential;
                return appVDiscoverySession.StartDiscovery();
            }

            throw new InvalidOperationException(
                "The Discovery Manager is not running a discovery with the id '" + commandMessageObject.DiscoveryId);
        }

        public StartDiscoveryResult StartPackageDiscovery(string commandMessage)
        {
            var commandMessageObject = StartPackageDiscoveryMessage.Create(commandMessage);
            if (DiscoverySessions.ContainsKey(commandMessageObject.DiscoveryId))
            {
                throw new InvalidOperationException(
                    "The Discovery Manager is already running a discovery with the id '" + commandMessageObject.DiscoveryId);
            }

            var newDiscoverySession = PackageDiscoverySession.Create(commandMessageObject);
            DiscoverySessions.Add(newDiscoverySession.DiscoveryId, newDiscoverySession);
            return newDiscoverySession.StartDiscovery();
        }

        /// <summary>
        /// The result wraps the live session and is then filled by it with as many queued packages
        /// as the size limit allows; the command name is copied first so the result echoes it.
        /// </summary>
        public DiscoveryProgressResult ReportDiscoveryProgress(string commandMessage)
        {
            var commandMessageObject = ReportDiscoveryMessage.Create(commandMessage);
            if (DiscoverySessions.ContainsKey(commandMessageObject.DiscoveryId))
            {
                var discoverySession = DiscoverySessions[commandMessageObject.DiscoveryId];
                discoverySession.CommandName = commandMessageObject.CommandName;
                var discoveryProgressResult = new DiscoveryProgressResult(discoverySession);
                discoverySession.ReportDiscoveryProgress(discoveryProgressResult);
                return discoveryProgressResult;
            }

            throw new InvalidOperationException(
                "The Discovery Manager is not running a discovery with the id '" + commandMessageObject.DiscoveryId);
        }
    }
}
