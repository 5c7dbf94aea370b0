/*
 * Reads mouse and keyboard or gamepad each frame for the HUD. Pointer raycasts the mouse through
 * the current EventSystem and raises CrewInput.UiPointerBlocked over the HUD or menu canvases;
 * Keys turns single-frame presses into HudRoot calls and host-only debug requests to the game
 * cycle. HudRoot.Update calls Keys before recomputing its shop and choice flags, then Pointer
 * after publishing Modal.
 */
using System.Collections.Generic;
using GarteTo.Controls;
using GarteTo.Gameplay;
using GarteTo.Net;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;

namespace GarteTo.UI.Hud
{
    /// <summary>Maps overlay pointers to the canvas they hit and one-frame command keys.</summary>
    public sealed class HudInput
    {
        private readonly HudRoot _hud;
        private PointerEventData _pointer;
        private EventSystem _system;
        private readonly List<RaycastResult> _hits = new List<RaycastResult>(64);

        public HudInput(HudRoot hud) => _hud = hud;

        public void Pointer()
        {
            // Cleared first so a block only lasts for frames where the pointer is over a blocking
            // canvas; the early return leaves it false.
            CrewInput.UiPointerBlocked = false;
            if (Mouse.current == null || EventSystem.current == null) return;
            // The pointer data is built for one EventSystem, so it is rebuilt whenever the current
            // one changes.
            if (_system != EventSystem.current)
            {
                _system = EventSystem.current;
                _pointer = new PointerEventData(_system);
            }
            _pointer.Reset();
            _pointer.position = Mouse.current.position.ReadValue();
            _hits.Clear();
            _system.RaycastAll(_pointer, _hits);
            for (int i = 0; i < _hits.Count; i++)
            {
                var canvas = _hits[i].gameObject.GetComponentInParent<Canvas>();
                // The HUD canvas (order 10) and the menus above it block driving;
                // the world canvas below them does not.
                if (canvas != null && canvas.sortingOrder >= 10)
                {
                    CrewInput.UiPointerBlocked = true;
                    return;
                }
            }
        }

        public void Keys()
        {
            var k = Keyboard.current;
            if (k != null && k.f1Key.wasPressedThisFrame)
            {
                _hud.ToggleDebug();
            }
            bool escape = k != null && k.escapeKey.wasPressedThisFrame;
            var g = Gamepad.current;
            // Start always acts as Escape; East only does while a modal view is open.
            if (g != null && (g.startButton.wasPressedThisFrame ||
                              (_hud.Modal && g.buttonEast.wasPressedThisFrame))) escape = true;
            if (escape)
            {
                // On the connect screen Escape cancels a pending connection or running session
                // instead; TogglePause ignores calls there anyway.
                if (_hud.ConnectVisible && NetBootstrap.Instance != null &&
                    (NetBootstrap.Instance.Connecting || NetBootstrap.Instance.IsRunning))
                {
                    NetBootstrap.Instance.Leave();
                }
                else
                {
                    _hud.TogglePause();
                }
                return;
            }
            if (k == null || _hud.ConnectVisible) return;
            if (k.tabKey.wasPressedThisFrame) _hud.ToggleWorkshop();
            // While an upgrade choice is shown, digits 1 to 3 pick slots 0 to 2, and the return
            // keeps the host debug keys below from firing.
            if (_hud.ChoicesVisible)
            {
                if (k.digit1Key.wasPressedThisFrame) _hud.ChooseUpgrade(0);
                else if (k.digit2Key.wasPressedThisFrame) _hud.ChooseUpgrade(1);
                else if (k.digit3Key.wasPressedThisFrame) _hud.ChooseUpgrade(2);
                return;
            }
            var net = NetBootstrap.Instance;
            var cycle = GameCycle.Instance;
            if (net == null || !net.Network.IsHost || cycle == null || !cycle.IsSpawned ||
                _hud.Paused || _hud.ConfirmingLeave) return;

            if (_hud.GameOverVisible)
            {
                // GameOverVisible is only true when HudRoot found an active vehicle earlier this
                // frame, so Active is set here.
                if (k.rKey.wasPressedThisFrame) VehicleController.Active.Systems.RequestRestartRpc();
            }
            else
            {
                if (k.nKey.wasPressedThisFrame) cycle.RequestNightRpc();
                if (k.f5Key.wasPressedThisFrame) cycle.RequestSkipPhaseRpc();
                if (k.f6Key.wasPressedThisFrame) cycle.RequestDebugResourcesRpc();
            }
        }
    }
}
