/*
 * Manages a user's named exchange connections: adding (validated unless demo), activating,
 * updating, deactivating and deleting them. It keeps named storage in step with a legacy
 * credential store, which is deleted from by exchange id. Activating a connection marks it active
 * in named storage and then copies its credentials into the legacy store. For connections on the
 * authorized exchange, it first clears active connections whose demo/live mode is the opposite
 * one. When the active credentials change at runtime, NotifyConnectionSwitched runs resets, stream
 * reconnects, an open-order reload and a switched event, all between the lifecycle controller's
 * BeginSwitch and EndSwitch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Account;
using TradeSystem.Abstractions.Credentials;
using TradeSystem.Abstractions.Settings;
using TradeSystem.Abstractions.UserData;
using TradeSystem.Core.Common;
using TradeSystem.Core.Credentials;
using TradeSystem.UseCases.Account;

namespace TradeSystem.UseCases.Account;

public sealed class ManageNamedConnectionsUseCase(
    INamedConnectionStorage namedStorage,
    ICredentialStorage credentialStorage,
    ManageCredentialsUseCase credentialsUseCase,
    IEnumerable<IReconnectableUserDataStream> reconnectableStreams,
    IEnumerable<IActiveConnectionAwareReset> resetables,
    IUserDataSyncServiceFactory userDataSyncFactory,
    IActiveConnectionLifecycleController lifecycle,
    ILogger<ManageNamedConnectionsUseCase> logger)
{
    private readonly INamedConnectionStorage          _namedStorage        = namedStorage;
    private readonly ICredentialStorage               _credentialStorage   = credentialStorage;
    private readonly ManageCredentialsUseCase         _credentialsUseCase  = credentialsUseCase;
    /// <summary>
    /// The injected sequences are copied to lists once, so each switch walks the same fixed set
    /// instead of re-enumerating the injected sequences.
    /// </summary>
    private readonly IReadOnlyList<IReconnectableUserDataStream> _reconnectableStreams = reconnectableStreams.ToList();
    private readonly IReadOnlyList<IActiveConnectionAwareReset> _resetables = resetables.ToList();
    private readonly IUserDataSyncServiceFactory _userDataSyncFactory = userDataSyncFactory;
    private readonly IActiveConnectionLifecycleController _lifecycle = lifecycle;
    private readonly ILogger<ManageNamedConnectionsUseCase> _logger           = logger;
    
    /// <summary>
    /// Migration failures are only logged and never rethrown, so a failed legacy import does not
    /// stop the caller.
    /// </summary>
    public async Task MigrateIfNeeded()
    {
        try { await _namedStorage.MigrateFromLegacyAsync(_credentialStorage); }
        catch (Exception ex) { _logger.LogError(ex, "MIGRATION|Migration failed"); }
    }

    public Task<IReadOnlyList<NamedConnection>> GetAll() => _namedStorage.GetAll();

    public IReadOnlyList<string> GetSupportedExchanges() =>
        _credentialsUseCase.GetSupportedExchanges();

    /// <summary>
    /// Demo connections skip validation entirely. Their ValidMarketTypes stay whatever the
    /// credentials already carry. A failed validation returns its result without storing anything.
    /// New connections are always saved inactive, so ActivateConnection must be called separately
    /// to use them.
    /// </summary>
    public async Task<CredentialValidationResult> AddConnection(
        string              name,
        ExchangeCredentials credentials,
        bool isDemo = false,
        CancellationToken   cancellationToken = default)
    {
        _logger.LogInformation("MANAGE|AddConnection|Name={Name}|ExchangeId={ExchangeId}|IsDemo={IsDemo}",
            name, credentials.ExchangeId, isDemo);

       
        if (!isDemo)
        {
            var validation = await _credentialsUseCase.ValidateOnly(credentials, cancellationToken);
            if (validation != CredentialValidationResult.Success)
            {
                _logger.LogWarning("MANAGE|Validation failed|Result={Result}", validation);
                return validation;
            }

            // This runs only after validation succeeds and marks both Spot and Futures as valid.
            // The connection built below copies ValidMarketTypes from the credentials, so this
            // call must come first.
            credentials.SetValidMarketTypes([MarketType.Spot, MarketType.Futures]);
            _logger.LogInformation("MANAGE|Validation passed|Name={Name}", name);
        }

        // The full key goes to storage together with the credentials; only the masked preview from
        // MaskKey is kept on the connection record.
        var connection = new NamedConnection
        {
            Id               = Guid.NewGuid().ToString(),
            Name             = name,
            ExchangeId       = credentials.ExchangeId,
            IsActive         = false,
            ApiKeyPreview    = MaskKey(credentials.ApiKey),
            ValidMarketTypes = credentials.ValidMarketTypes,
            CreatedAt        = DateTime.UtcNow,
            IsDemo           = isDemo
        };

        await _namedStorage.Add(connection, credentials);
        _logger.LogInformation("MANAGE|Connection saved|Name={Name}|Id={Id}|IsDemo={IsDemo}",
            name, connection.Id, isDemo);

        return CredentialValidationResult.Success;
    }

   
    /// <summary>
    /// The steps run in order: clear conflicting authorized-exchange connections, mark this one
    /// active, copy its credentials into legacy storage, then notify the running components. It
    /// returns false if the credentials are missing, the legacy save fails, or any step throws. If
    /// the legacy save fails, named storage has already been marked active.
    /// </summary>
    public async Task<bool> ActivateConnection(string connectionId)
    {
        _logger.LogInformation("MANAGE|ActivateConnection|Id={Id}", connectionId);

        var credentials = await _namedStorage.GetCredentials(connectionId);
        if (credentials is null)
        {
            _logger.LogError("MANAGE|Credentials not found|Id={Id}|Activation aborted", connectionId);
            return false;
        }

        var newExchange = credentials.ExchangeId;
        // The method takes no token, so the reset and reload steps during notification cannot be
        // cancelled.
        var cancellationToken = CancellationToken.None;

        try
        {
            await PrepareActiveConnectionSwitch(connectionId);

            await _namedStorage.SetActive(connectionId);

            var migrated = await _credentialStorage.Save(credentials);
            if (!migrated)
            {
                _logger.LogError("MANAGE|Migration to legacy storage failed|Id={Id}|Activation aborted", connectionId);
                return false;
            }

            await NotifyConnectionSwitched(newExchange, cancellationToken);
            return true;
        }
        catch (Exception ex)
        {
            // Ends the lifecycle switch state on every failure path of the try block, including
            // exceptions thrown before notification began.
            _lifecycle.EndSwitch();
            _logger.LogError(ex, "MANAGE|ActivateConnection failed|Id={Id}", connectionId);
            return false;
        }
    }
    
    /// <summary>
    /// Performs the same storage steps as ActivateConnection but never calls
    /// NotifyConnectionSwitched. No resets, reconnections, open-order reloads or switched events
    /// happen here. It returns true once named and legacy storage both point at the new connection.
    /// </summary>
    public async Task<bool> PrepareForRestartActivation(string connectionId)
    {
        _logger.LogInformation("MANAGE|PrepareForRestartActivation|Id={Id}", connectionId);

        var credentials = await _namedStorage.GetCredentials(connectionId);
        if (credentials is null)
        {
            _logger.LogError("MANAGE|CAFE|Credentials not found|Id={Id}|RestartActivation aborted", connectionId);
            return false;
        }

        try
        {
            await PrepareActiveConnectionSwitch(connectionId);

            await _namedStorage.SetActive(connectionId);

            var migrated = await _credentialStorage.Save(credentials);
            if (!migrated)
            {
                _logger.LogError("MANAGE|CAFE|Migration to legacy storage failed|Id={Id}|RestartActivation aborted", connectionId);
                return false;
            }

            _logger.LogInformation("MANAGE|CAFE|Connection prepared for full restart|Id={Id}", connectionId);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "MANAGE|CAFE|RestartActivation failed|Id={Id}", connectionId);
            return false;
        }
    }
    
    /// <summary>
    /// This does nothing unless the connection exists and its exchange id starts with
    /// Constants.AuthorizedExchange, compared case-insensitively. It then removes every other
    /// active authorized-exchange connection whose IsDemo differs from the candidate's. For
    /// example, activating a demo connection while a live authorized one is active deactivates that
    /// live exchange and deletes its legacy credentials. Active connections in the same mode are
    /// left untouched here.
    /// </summary>
    private async Task PrepareActiveConnectionSwitch(string connectionId)
    {
        var all = await _namedStorage.GetAll();
        var newCandidate = all.FirstOrDefault(s => s.Id == connectionId);
        if (newCandidate is null)
            return;
        if (!newCandidate.ExchangeId.StartsWith(Constants.AuthorizedExchange, StringComparison.OrdinalIgnoreCase))
            return;

        // Distinct collapses several active entries that share an exchange id into one, so each
        // exchange is deactivated and deleted once.
        var authExchanges = all
            .Where(s => s.IsActive
                        && s.Id != newCandidate.Id
                        && s.ExchangeId.StartsWith(Constants.AuthorizedExchange, StringComparison.OrdinalIgnoreCase)
                        && s.IsDemo != newCandidate!.IsDemo)
            .Select(s => s.ExchangeId)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        foreach(var exchange in authExchanges)
        {
            _logger.LogInformation("MANAGE|Auth exchange credentials removed|ExchangeId={ExchangeId}|IsDemo={IsDemo}|NewCandidate={ExchangeId}",
                exchange, newCandidate.IsDemo, newCandidate.ExchangeId);
            await _namedStorage.SetAllInactive(exchange);
            await _credentialStorage.Delete(exchange);
        }
    }

    /// <summary>
    /// This only clears active flags in named storage. Unlike DeactivateConnection, it leaves
    /// legacy credentials in place and sends no notification.
    /// </summary>
    public Task DeactivateAll(string exchangeId) => _namedStorage.SetAllInactive(exchangeId);

    /// <summary>
    /// Storage changes are finished before notification. A notification failure is logged rather
    /// than rethrown, so the deactivation still stands.
    /// </summary>
    public async Task DeactivateConnection(string exchangeId)
    {
        _logger.LogInformation("MANAGE|DeactivateAll|ExchangeId={ExchangeId}", exchangeId);

        await _namedStorage.SetAllInactive(exchangeId);
        await _credentialStorage.Delete(exchangeId);

        _logger.LogInformation("MANAGE|FullyDeactivated|ExchangeId={ExchangeId}", exchangeId);

        try
        {
            await NotifyConnectionSwitched(exchangeId, CancellationToken.None);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "MANAGE|Connection switch notification failed after deactivation|ExchangeId={ExchangeId}",
                exchangeId);
        }
    }

    public async Task<NamedConnection?> GetActiveConnection(string exchangeId)
    {
        var all = await _namedStorage.GetAll();
        // The exchange id match is case-insensitive, and the first active match is returned.
        return all.FirstOrDefault(s => s.ExchangeId.Equals(exchangeId, StringComparison.OrdinalIgnoreCase) && s.IsActive);
    }

    public Task<ExchangeCredentials?> GetConnectionCredentials(string connectionId) =>
        _namedStorage.GetCredentials(connectionId);

    /// <summary>
    /// Validation runs for every update, including demo connections. Inactive connections are only
    /// updated in named storage. When the connection is active, the new credentials also go to
    /// legacy storage and a switch notification follows. If that save fails, SaveError is returned
    /// after named storage has already been updated.
    /// </summary>
    public async Task<CredentialValidationResult> UpdateConnection(
        string connectionId, string newName, ExchangeCredentials newCredentials,
        CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("MANAGE|UpdateConnection|Id={Id}|NewName={Name}", connectionId, newName);

        var validation = await _credentialsUseCase.ValidateOnly(newCredentials, cancellationToken);
        if (validation != CredentialValidationResult.Success)
            return validation;

        await _namedStorage.Update(connectionId, newName, newCredentials);

        var all    = await _namedStorage.GetAll();
        var target = all.FirstOrDefault(s => s.Id == connectionId);
        if (target?.IsActive == true)
        {
            var saved = await _credentialStorage.Save(newCredentials);
            if (!saved)
            {
                _logger.LogError("MANAGE|Active connection credentials save failed|Id={Id}|ExchangeId={ExchangeId}",
                    connectionId, newCredentials.ExchangeId);
                return CredentialValidationResult.SaveError;
            }
            try
            {
                await NotifyConnectionSwitched(newCredentials.ExchangeId, CancellationToken.None);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "MANAGE|Connection switch notification failed after active connection update|ExchangeId={ExchangeId}",
                    newCredentials.ExchangeId);
            }
        }

        return CredentialValidationResult.Success;
    }

  
    /// <summary>
    /// Legacy credentials for the exchange are deleted when the removed connection was active or
    /// when no connection for that exchange remains. For example, with two connections on one
    /// exchange, deleting the inactive one keeps the legacy credentials. Deleting the active one
    /// removes them even though the other connection remains.
    /// </summary>
    public async Task DeleteConnection(string connectionId)
    {
        var all    = await _namedStorage.GetAll();
        var target = all.FirstOrDefault(s => s.Id == connectionId);
        if (target is null)
        {
            _logger.LogWarning("MANAGE|DeleteConnection|Id={Id}|Not found", connectionId);
            return;
        }

        var exchangeId = target.ExchangeId;
        var wasActive = target.IsActive;
        await _namedStorage.Delete(connectionId);

        // The list is re-read after the delete so the removed connection is not counted as a
        // remaining one.
        all = await _namedStorage.GetAll();
        var hasOtherSameExchange = false;
        foreach (var connection in all)
        {
            // This check uses case-sensitive ordinal equality, unlike the case-insensitive matches
            // elsewhere in this class.
            if (connection.ExchangeId == exchangeId)
            {
                hasOtherSameExchange = true;
                break;
            }
        }

        if (wasActive || !hasOtherSameExchange)
        {
            await _credentialStorage.Delete(exchangeId);
            _logger.LogInformation("MANAGE|ConnectionDeleted|Name={Name}|ExchangeId={ExchangeId}|WasActive={WasActive}|LegacyCredentialsDeleted={Deleted}",
                target.Name, exchangeId, wasActive, !hasOtherSameExchange);
        }
        else
        {
            _logger.LogInformation("MANAGE|ConnectionDeleted|Name={Name}|ExchangeId={ExchangeId}|LegacyCredentialsRetained=true",
                target.Name, exchangeId);
        }
    }

    /// <summary>
    /// Keys of four or fewer characters are returned unchanged. Longer keys keep their first four
    /// characters followed by Constants.MaskedPlaceholder, so "ABCDEFGH" becomes "ABCD" plus the
    /// placeholder.
    /// </summary>
    private static string MaskKey(string key) =>
        key.Length <= 4 ? key : key[..4] + Constants.MaskedPlaceholder;

    /// <summary>
    /// The order is: reset every resetable, reconnect streams whose ExchangeId matches
    /// case-insensitively, reload open orders, then raise the switched event. Failures in each
    /// reset, reconnect or reload are logged individually so the remaining steps still run. An
    /// exception from RaiseSwitchedAsync propagates to the caller, but the finally block still
    /// calls EndSwitch.
    /// </summary>
    private async Task NotifyConnectionSwitched(string exchangeId, CancellationToken cancellationToken)
    {
        _lifecycle.BeginSwitch(exchangeId);
        try
        {
            foreach (var resetable in _resetables)
            {
                try
                {
                    await resetable.ResetForExchangeAsync(exchangeId, cancellationToken);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "MANAGE|ConnectionSwitch|Reset failed|Type={Type}|Exchange={Exchange}",
                        resetable.GetType().Name, exchangeId);
                }
            }

            // Streams for other exchanges are left connected; only streams for the switched
            // exchange are reconnected.
            var targetStreams = _reconnectableStreams
                .Where(s => s.ExchangeId.Equals(exchangeId, StringComparison.OrdinalIgnoreCase))
                .ToList();

            foreach (var stream in targetStreams)
            {
                try
                {
                    await stream.ReconnectAsync();
                    _logger.LogInformation("MANAGE|ConnectionSwitch|Reconnected|Exchange={Exchange}",
                        stream.ExchangeId);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "MANAGE|ConnectionSwitch|Reconnect failed|Exchange={Exchange}",
                        stream.ExchangeId);
                }
            }

            try
            {
                await _userDataSyncFactory.ReloadOpenOrdersForExchangeAsync(exchangeId, cancellationToken);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "MANAGE|ConnectionSwitch|OpenOrders refresh failed|Exchange={Exchange}", exchangeId);
            }
            // The switched event is raised only after resets, reconnects and the order reload have
            // all been attempted, so listeners see the refreshed state.
            await _lifecycle.RaiseSwitchedAsync(exchangeId, cancellationToken);
        }
        finally
        {
            _lifecycle.EndSwitch();
        }
    }
}
