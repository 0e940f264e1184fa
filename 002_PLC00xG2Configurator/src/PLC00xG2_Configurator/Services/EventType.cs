/*
 * The three kinds of device event a service can report: configuration change, insertion and
 * removal.
 */
using System.Management;

using System.Windows;
using GalaSoft.MvvmLight;

using PLC00xG2_Configurator.Helpers;
using PLC00xG2_Configurator.Models;

namespace PLC00xG2_Configurator.Services
{
    public enum EventType
    {
        ConfigurationChanged,
        Insertion,
        Removal
    }
}
