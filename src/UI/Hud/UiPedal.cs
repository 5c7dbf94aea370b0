using GarteTo.Controls;
using GarteTo.Gameplay;
using UnityEngine;
using UnityEngine.EventSystems;

namespace GarteTo.UI.Hud
{
    // One foot pedal: clutch, accelerator or brake, down while the pointer holds it.
    public sealed class UiPedal : MonoBehaviour,
        IPointerDownHandler, IPointerUpHandler, IPointerExitHandler, ICancelHandler
    {
        public bool Gas;    // neither Gas nor Clutch = brake
        public bool Clutch;
        private VehicleController _pressedVehicle;

        public void OnPointerDown(PointerEventData data)
        {
            var v = VehicleController.Active;
            if (data.button != PointerEventData.InputButton.Left || CrewInput.UiModalBlocked ||
                v == null || v.Stations.LocalStation != StationId.Driver ||
                v.Stations.IsFrozen(StationId.Driver) || v.IsHeldAtBase || v.Systems.IsGameOver)
            {
                return;
            }
            _pressedVehicle = v;
            if (Clutch) v.UiClutch = 1f;
            else if (Gas) v.UiThrottle = 1f;
            else v.UiBrake = 1f;
        }

        public void Release()
        {
            if (_pressedVehicle != null)
            {
                if (Clutch) _pressedVehicle.UiClutch = 0f;
                else if (Gas) _pressedVehicle.UiThrottle = 0f;
                else _pressedVehicle.UiBrake = 0f;
            }
            _pressedVehicle = null;
        }

        public void OnPointerUp(PointerEventData data) => Release();
        public void OnPointerExit(PointerEventData data) => Release();
        public void OnCancel(BaseEventData data) => Release();
        // A pedal held while it is deactivated would otherwise stay pressed.
        private void OnDisable() => Release();
    }
}
