/*
 * Decides whether voice synthesis can run: outgoing synthesis needs a selected input device, and
 * incoming synthesis needs a selected output device. Both checks test user activation first, so an
 * unactivated user with no device gets BlockedByUnauthorizedAgent. The bool properties recompute
 * the result on every read.
 */
using Elrinex.Desktop.Common.Models;

namespace Elrinex.Desktop.Common.Services.Impl;

public class SynthesisAvailabilityService : ISynthesisAvailabilityService
{
    private readonly IAudioDeviceService _audioDeviceService;
    private bool _isUserActivated;

    public SynthesisAvailabilityService(IAudioDeviceService audioDeviceService)
    {
        _audioDeviceService = audioDeviceService;
    }

    public bool IsIncomingSynthesisAvailable=>GetIncomingSynthesisAvailability() == SynthesisAvailability.Available;

    /// <summary>
    /// Set from outside; nothing in this class changes it.
    /// </summary>
    public bool IsUserActivated 
    { 
        get => _isUserActivated;
        set => _isUserActivated = value;
    }

    public bool IsSynthesisAvailable => GetSynthesisAvailability() == SynthesisAvailability.Available;

    public SynthesisAvailability GetSynthesisAvailability()
    {
        if (!_isUserActivated)
        {
            return SynthesisAvailability.BlockedByUnauthorizedAgent;
        }

        if (_audioDeviceService.SelectedInputDevice == null)
        {
            return SynthesisAvailability.BlockedNoInputDeviceAvailable;
        }

        return SynthesisAvailability.Available;
    }

    public SynthesisAvailability GetIncomingSynthesisAvailability()
    {
        if (!_isUserActivated)
        {
            return SynthesisAvailability.BlockedByUnauthorizedAgent;
        }

        if (_audioDeviceService.SelectedOutputDevice == null)
        {
            return SynthesisAvailability.BlockedNoOutputDeviceAvailable;
        }

        return SynthesisAvailability.Available;
    }
}
