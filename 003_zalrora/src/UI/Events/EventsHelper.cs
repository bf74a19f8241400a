/*
 * Acts as a process-wide message hub: UI code calls the static Raise and On methods, and each one
 * fires the matching static event to whatever handlers are attached at that moment. Senders and
 * receivers never reference each other; they share only this class's static event fields. Because
 * C# lets only the declaring class invoke an event, outside code must use these helpers to fire
 * one, while any code may subscribe. Handlers must be attached before a raise or they miss it,
 * since nothing is queued or replayed.
 */
using System;
using System.Collections.Generic;

namespace zalrora.UI.Events
{
    public class EventsHelper
    {
        #region Primary Event Declarations

        public delegate void SelectCurrentCircuitPathEventDelegate();
        /// <summary>
        /// Static events keep a strong reference to each handler's target, so a subscribed form or
        /// control stays reachable until it unsubscribes with -=.
        /// </summary>
        public static event SelectCurrentCircuitPathEventDelegate SelectCurrentCircuitPathEvent;

        public delegate void WriteMessageEventDelegate(string message);
        public static event WriteMessageEventDelegate WriteMessageEvent;

        /// <summary>
        /// The four values are forwarded unchanged in this order, and the handler alone decides
        /// what they mean.
        /// </summary>
        public delegate void SendStringToExecuteEventDelegate(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand);
        public static event SendStringToExecuteEventDelegate SendStringToExecuteEvent;

        public delegate void RefreshDeviceLabelsRequiredEventDelegate(Guid circuitId);
        public static event RefreshDeviceLabelsRequiredEventDelegate RefreshDeviceLabelsRequiredEvent;

        public delegate void DisconnectClickEventDelegate(List<Guid> circuitDeviceIds);
        public static event DisconnectClickEventDelegate DisconnectClickEvent;

        public delegate void ZoomToClickEventDelegate(List<DeviceSelectionClass> deviceSelection);
        public static event ZoomToClickEventDelegate ZoomToClickEvent;

        public delegate void SelectClickEventDelegate(List<DeviceSelectionClass> deviceSelection);
        public static event SelectClickEventDelegate SelectClickEvent;

        public delegate void RefreshPropertyGridEventDelegate(bool updateLabels);
        public static event RefreshPropertyGridEventDelegate RefreshPropertyGridEvent;

        public delegate void ProjectStatusChangeEventDelegate(string ProjectPath);
        public static event ProjectStatusChangeEventDelegate ProjectStatusChangeEvent;

        public delegate void ProjectTreeDoubleClickEventDelegate(Guid DrawingId, string EntityHandle);
        public static event ProjectTreeDoubleClickEventDelegate ProjectTreeDoubleClickEvent;

        public delegate void ControlUpdateRequiredEventDelegate();
        public static event ControlUpdateRequiredEventDelegate ControlUpdateRequiredEvent;

        #endregion Primary Event Declarations

        #region Secondary Event Declarations

        /// <summary>
        /// One parameterless delegate type is shared by every project and drawing command event
        /// below, so one handler method can be attached to several of them.
        /// </summary>
        public delegate void VoidEventDelegate();
        public static event VoidEventDelegate CreateProjectClickEvent;
        public static event VoidEventDelegate OpenProjectClickEvent;
        public static event VoidEventDelegate CloseProjectClickEvent;
        public static event VoidEventDelegate SaveProjectClickEvent;
        public static event VoidEventDelegate UpdateProjectClickEvent;
        public static event VoidEventDelegate EditProjectPropertiesClickEvent;
        public static event VoidEventDelegate AddDrawingClickEvent;
        /// <summary>
        /// Drawing removal needs to identify which drawing, so unlike its neighbours it gets its
        /// own delegate with a Guid.
        /// </summary>
        public delegate void RemoveDrawingClickEventDelegate(Guid DrawingId);
        public static event RemoveDrawingClickEventDelegate RemoveDrawingClickEvent;

        #endregion Secondary Event Declarations


        #region Helper Functions


        /// <summary>
        /// The ?. operator reads the event once and skips the call when no handler is attached, so
        /// raising with no subscribers does nothing. Handlers run synchronously on the caller's
        /// thread in the order they were added, and an exception in one stops the rest and surfaces
        /// here.
        /// </summary>
        public static void RaiseZoomToClickEvent(List<DeviceSelectionClass> deviceSelection)
        {
            ZoomToClickEvent?.Invoke(deviceSelection);
        }

        /// <summary>
        /// Every handler receives the same list instance, so a change one handler makes to it is
        /// seen by handlers that run after it and by the caller.
        /// </summary>
        public static void RaiseSelectClickEvent(List<DeviceSelectionClass> deviceSelection)
        {
            SelectClickEvent?.Invoke(deviceSelection);
        }

        public static void RaiseProjectStatusChangeEvent(string ProjectPath)
        {
            ProjectStatusChangeEvent?.Invoke(ProjectPath);
        }

        public static void RaiseControlUpdateRequiredEvent()
        {
            ControlUpdateRequiredEvent?.Invoke();
        }

        /// <summary>
        /// The lowercase parameters map one to one onto the event's DrawingId and EntityHandle
        /// arguments, in that order.
        /// </summary>
        public static void RaiseProjectTreeDoubleClickEvent(Guid drawingid, string entityhandle)
        {
            ProjectTreeDoubleClickEvent?.Invoke(drawingid, entityhandle);
        }


        /// <summary>
        /// The On prefix used from here works exactly like the Raise prefix above: each method
        /// forwards its arguments to the event, with no other logic.
        /// </summary>
        public static void OnCreateProjectClickEvent()
        {
            CreateProjectClickEvent?.Invoke();
        }

        public static void OnOpenProjectClickEvent()
        {
            OpenProjectClickEvent?.Invoke();
        }

        public static void OnCloseProjectClickEvent()
        {
            CloseProjectClickEvent?.Invoke();
        }

        public static void OnSaveProjectClickEvent()
        {
            SaveProjectClickEvent?.Invoke();
        }

        public static void OnUpdateProjectClickEvent()
        {
            UpdateProjectClickEvent?.Invoke();
        }

        public static void OnEditProjectPropertiesClickEvent()
        {
            EditProjectPropertiesClickEvent?.Invoke();
        }

        public static void OnAddDrawingClickEvent()
        {
            AddDrawingClickEvent?.Invoke();
        }

        public static void OnRemoveDrawingClickEvent(Guid DrawingId)
        {
            RemoveDrawingClickEvent?.Invoke(DrawingId);
        }

        /// <summary>
        /// The updateLabels flag is passed straight through, leaving handlers to decide what work
        /// it triggers.
        /// </summary>
        public static void OnRefreshPropertyGridEvent(bool updateLabels)
        {
            RefreshPropertyGridEvent?.Invoke(updateLabels);
        }

        /// <summary>
        /// As with the selection events, the caller's list is shared with every handler rather than
        /// copied.
        /// </summary>
        public static void OnDisconnectClickEvent(List<Guid> circuitdeviceids)
        {
            DisconnectClickEvent?.Invoke(circuitdeviceids);
        }

        public static void OnSendStringToExecuteEvent(string command, bool activate, bool wrapupinactivedoc, bool echocommand)
        {
            SendStringToExecuteEvent?.Invoke(command, activate, wrapupinactivedoc, echocommand);
        }

        /// <summary>
        /// Nothing happens to the message if no handler is attached.
        /// </summary>
        public static void OnWriteMessageEvent(string message)
        {
            WriteMessageEvent?.Invoke(message);
        }

        public static void OnSelectCurrentCircuitPathEvent()
        {
            SelectCurrentCircuitPathEvent?.Invoke();
        }

        public static void OnRefreshDeviceLabelsRequiredEvent(Guid circuitId)
        {
            RefreshDeviceLabelsRequiredEvent?.Invoke(circuitId);
        }

        #endregion Helper Functions

    }
}
