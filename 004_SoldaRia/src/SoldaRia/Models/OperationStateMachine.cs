using System;
using System.Collections.Generic;
using System.Linq;

namespace SoldaRia.Models;

/// <summary>
/// Simplified state machine implementation for unified operation state management
/// Uses simple dictionary-based transition validation instead of complex state delegates
/// </summary>
public class OperationStateMachine
{
    /// <summary>
    /// Defines valid state transitions as a simple dictionary lookup
    /// Key: (from_state, to_state), Value: allowed (bool)
    /// </summary>
    private readonly Dictionary<(UnifiedOperationState from, UnifiedOperationState to), bool> _allowedTransitions;
    
    private UnifiedOperationState _currentState = UnifiedOperationState.Ready;

    /// <summary>
    /// Initializes a new OperationStateMachine with predefined valid transitions
    /// </summary>
    public OperationStateMachine()
    {
        _allowedTransitions = new Dictionary<(UnifiedOperationState, UnifiedOperationState), bool>
        {
            // From Ready state
            {(UnifiedOperationState.Ready, UnifiedOperationState.FileLoaded), true},
            {(UnifiedOperationState.Ready, UnifiedOperationState.Validating), true},
            {(UnifiedOperationState.Ready, UnifiedOperationState.Error), true},

            // From FileLoaded state
            {(UnifiedOperationState.FileLoaded, UnifiedOperationState.Validating), true},
            {(UnifiedOperationState.FileLoaded, UnifiedOperationState.Initializing), true},
            {(UnifiedOperationState.FileLoaded, UnifiedOperationState.Processing), true},
            {(UnifiedOperationState.FileLoaded, UnifiedOperationState.Ready), true}, // Reset
            {(UnifiedOperationState.FileLoaded, UnifiedOperationState.Error), true},
            
            // From Validating state
            {(UnifiedOperationState.Validating, UnifiedOperationState.Initializing), true},
            {(UnifiedOperationState.Validating, UnifiedOperationState.Processing), true},
            {(UnifiedOperationState.Validating, UnifiedOperationState.Error), true},
            {(UnifiedOperationState.Validating, UnifiedOperationState.Cancelled), true},

            // From Initializing state
            {(UnifiedOperationState.Initializing, UnifiedOperationState.Processing), true},
            {(UnifiedOperationState.Initializing, UnifiedOperationState.Error), true},
            {(UnifiedOperationState.Initializing, UnifiedOperationState.Cancelled), true},

            // From Processing state
            {(UnifiedOperationState.Processing, UnifiedOperationState.Complete), true},
            {(UnifiedOperationState.Processing, UnifiedOperationState.Translating), true},
            {(UnifiedOperationState.Processing, UnifiedOperationState.Error), true},
            {(UnifiedOperationState.Processing, UnifiedOperationState.Cancelled), true},

            // From Translating state
            {(UnifiedOperationState.Translating, UnifiedOperationState.Complete), true},
            {(UnifiedOperationState.Translating, UnifiedOperationState.Error), true},
            {(UnifiedOperationState.Translating, UnifiedOperationState.Cancelled), true},

            // From terminal states (allow restart)
            {(UnifiedOperationState.Complete, UnifiedOperationState.Ready), true},
            {(UnifiedOperationState.Error, UnifiedOperationState.Ready), true},
            {(UnifiedOperationState.Cancelled, UnifiedOperationState.Ready), true},
            {(UnifiedOperationState.Complete, UnifiedOperationState.FileLoaded), true}, // Allow reprocessing
            
            // Allow re-entrancy for same states (needed for repeated STT operations)
            {(UnifiedOperationState.Processing, UnifiedOperationState.Processing), true},
            {(UnifiedOperationState.Translating, UnifiedOperationState.Translating), true},
            {(UnifiedOperationState.Initializing, UnifiedOperationState.Initializing), true}
        };
    }

    /// <summary>
    /// Event fired when state changes successfully
    /// </summary>
    public event Action<UnifiedOperationState, UnifiedOperationState>? StateChanged;

    /// <summary>
    /// Event fired when a state transition is rejected
    /// </summary>
    public event Action<UnifiedOperationState, UnifiedOperationState, string?>? TransitionRejected;

    /// <summary>
    /// Current state of the state machine
    /// </summary>
    public UnifiedOperationState CurrentState 
    { 
        get => _currentState;
        private set
        {
            if (_currentState != value)
            {
                UnifiedOperationState oldState = _currentState;
                _currentState = value;
                System.Diagnostics.Debug.WriteLine($"OperationStateMachine: {oldState} → {value}");
                StateChanged?.Invoke(oldState, value);
            }
        }
    }

    /// <summary>
    /// Returns true if current state is one of the terminal states
    /// </summary>
    public bool IsInTerminalState => 
        CurrentState == UnifiedOperationState.Complete || 
        CurrentState == UnifiedOperationState.Error || 
        CurrentState == UnifiedOperationState.Cancelled;

    /// <summary>
    /// Attempts to transition to a new state. Returns true if transition is valid and successful.
    /// </summary>
    /// <param name="newState">The state to transition to</param>
    /// <param name="reason">Optional reason for the transition (for debugging)</param>
    /// <returns>True if transition was successful, false otherwise</returns>
    public bool TryTransition(UnifiedOperationState newState, string? reason = null)
    {
        if (CanTransition(newState))
        {
            CurrentState = newState;
            return true;
        }
        else
        {
            string rejectionReason = reason ?? $"Invalid transition from {_currentState} to {newState}";
            System.Diagnostics.Debug.WriteLine($"OperationStateMachine: REJECTED {_currentState} → {newState}: {rejectionReason}");
            TransitionRejected?.Invoke(_currentState, newState, rejectionReason);
            return false;
        }
    }

    /// <summary>
    /// Forces a transition to a new state, bypassing validation.
    /// Use with caution - this should only be for recovery scenarios.
    /// </summary>
    /// <param name="newState">The state to force transition to</param>
    public void ForceTransition(UnifiedOperationState newState)
    {
        System.Diagnostics.Debug.WriteLine($"OperationStateMachine: FORCED {CurrentState} → {newState}");
        CurrentState = newState;
    }

    /// <summary>
    /// Checks if a transition to the specified state is valid without performing it
    /// </summary>
    /// <param name="newState">The state to check transition to</param>
    /// <returns>True if transition is valid, false otherwise</returns>
    public bool CanTransition(UnifiedOperationState newState)
    {
        bool result = _allowedTransitions.GetValueOrDefault((_currentState, newState), false);
        
        if (!result)
        {
            System.Diagnostics.Debug.WriteLine($"OperationStateMachine: CanTransition({_currentState} → {newState}) = FALSE");
            System.Diagnostics.Debug.WriteLine($"OperationStateMachine: No allowed transition found for {_currentState} → {newState}");
        }
        
        return result;
    }

    /// <summary>
    /// Resets the state machine to the initial state (Ready)
    /// </summary>
    public void Reset()
    {
        CurrentState = UnifiedOperationState.Ready;
        System.Diagnostics.Debug.WriteLine("OperationStateMachine: Reset to Ready state");
    }

    /// <summary>
    /// Gets the set of valid next states from the current state
    /// </summary>
    /// <returns>List of states that can be transitioned to from current state</returns>
    public List<UnifiedOperationState> GetValidNextStates()
    {
        return _allowedTransitions
            .Where(kvp => kvp.Key.Item1 == _currentState && kvp.Value)
            .Select(kvp => kvp.Key.Item2)
            .Distinct()
            .ToList();
    }

    /// <summary>
    /// Convenience method to check if the state machine is in a processing state
    /// </summary>
    public bool IsProcessing => 
        CurrentState == UnifiedOperationState.Processing ||
        CurrentState == UnifiedOperationState.Translating ||
        CurrentState == UnifiedOperationState.Initializing;

    /// <summary>
    /// Convenience method to check if cancel operation is allowed
    /// </summary>
    public bool CanCancel => 
        IsProcessing || 
        CurrentState == UnifiedOperationState.Validating;

    /// <summary>
    /// Convenience method to check if start operation is allowed
    /// </summary>
    public bool CanStartOperation =>
        CurrentState == UnifiedOperationState.Ready ||
        CurrentState == UnifiedOperationState.FileLoaded ||
        IsInTerminalState;

    /// <summary>
    /// Convenience method to check if the state represents completed work
    /// </summary>
    public bool HasResults => CurrentState == UnifiedOperationState.Complete;
}
