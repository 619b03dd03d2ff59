/*
 * SetupInfo records a setup's number, its start and end, and its actual start and end, all
 * settable only within this assembly.
 */
using DalreMex.Helpers;
using ExcelCSV;
using Microsoft.Win32;
using Newtonsoft.Json;
using System.Windows;

namespace DalreMex.Themes
{
    internal class SetupInfo
    {
        public int SetupStart { get; internal set; }
        public int SetupEnd { get; internal set; }
        public int SetupNumber { get; internal set; }
        public int ActualSetupStart { get; internal set; }
        public int ActualSetupEnd { get; internal set; }
    }

}
