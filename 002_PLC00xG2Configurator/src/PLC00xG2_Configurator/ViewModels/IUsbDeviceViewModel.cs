/*
 * Interfaces for raising ControlActionDone events that carry a ControlAction and for exposing an
 * update handler.
 */
using PLC00xG2_Configurator.Models;
using System;

namespace PLC00xG2_Configurator.ViewModels
{
    interface IControlActionNotifier
    {
        event EventHandler<TEventArgs<ControlAction>> ControlActionDone;
    }

    interface IControlActionUpdateHandler
    {
        EventHandler<TEventArgs<ControlAction>> ControlActionUpdatedEventHandler { get; }
    }
}
