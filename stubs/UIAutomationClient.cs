// Stand-in for Interop.UIAutomationClient (the COM interop of Windows UI Automation), which no package
// registry serves; compiled into both builds. It reads the host file's `element` lines (StubHost.cs):
//   element  window-handle  control-type-id  name  automation-id  class-name  value  min,max,value
// Each line is one descendant of that window, in file order. An empty value has no value pattern; an
// empty min,max,value has no range-value pattern. Only the members that the program calls are here.
using System.Globalization;

namespace Interop.UIAutomationClient
{
    public enum TreeScope
    {
        TreeScope_Element = 1,
        TreeScope_Children = 2,
        TreeScope_Descendants = 4,
        TreeScope_Subtree = 7
    }

    public static class UIA_PatternIds
    {
        public const int UIA_ValuePatternId = 10002;
        public const int UIA_RangeValuePatternId = 10003;
    }

    public interface IUIAutomationCondition
    {
    }

    public interface IUIAutomation
    {
        IUIAutomationElement ElementFromHandle(IntPtr hwnd);
        IUIAutomationCondition CreateTrueCondition();
        IUIAutomationCondition CreatePropertyCondition(int propertyId, object value);
    }

    public interface IUIAutomation2 : IUIAutomation
    {
        uint ConnectionTimeout { get; set; }
        uint TransactionTimeout { get; set; }
    }

    public interface IUIAutomationElement
    {
        string CurrentName { get; }
        string CurrentAutomationId { get; }
        string CurrentClassName { get; }
        int CurrentControlType { get; }
        IUIAutomationElementArray FindAll(TreeScope scope, IUIAutomationCondition condition);
        object? GetCurrentPattern(int patternId);
    }

    public interface IUIAutomationElementArray
    {
        int Length { get; }
        IUIAutomationElement GetElement(int index);
    }

    public interface IUIAutomationValuePattern
    {
        string CurrentValue { get; }
    }

    public interface IUIAutomationRangeValuePattern
    {
        double CurrentValue { get; }
        double CurrentMinimum { get; }
        double CurrentMaximum { get; }
    }

    public class CUIAutomation8Class : IUIAutomation2
    {
        private const int ControlTypePropertyId = 30003;

        /// <summary>
        /// These values are only stored in this stub, whereas in UI Automation they set how long
        /// calls wait.
        /// </summary>
        public uint ConnectionTimeout { get; set; }
        public uint TransactionTimeout { get; set; }

        /// <summary>
        /// Any handle gives a root with control type 0 and an empty name, id and class; UI
        /// Automation reports the window's own control type id and properties.
        /// </summary>
        public IUIAutomationElement ElementFromHandle(IntPtr hwnd) =>
            new HostElement(hwnd, 0, string.Empty, string.Empty, string.Empty, null, null);

        public IUIAutomationCondition CreateTrueCondition() => new HostCondition(null);

        /// <summary>
        /// Only the control-type property is accepted and any other throws ArgumentException,
        /// whereas UI Automation builds conditions on any property.
        /// </summary>
        public IUIAutomationCondition CreatePropertyCondition(int propertyId, object value) =>
            propertyId == ControlTypePropertyId
                ? new HostCondition(Convert.ToInt32(value, CultureInfo.InvariantCulture))
                : throw new ArgumentException($"property {propertyId} is not supported by the stand-in");

        /// <summary>The true condition has no control type; a control-type condition has one.</summary>
        private sealed record HostCondition(int? ControlType) : IUIAutomationCondition;

        private sealed record HostElementArray(IReadOnlyList<IUIAutomationElement> Elements) : IUIAutomationElementArray
        {
            public int Length => Elements.Count;

            public IUIAutomationElement GetElement(int index) => Elements[index];
        }

        private sealed record HostValue(string CurrentValue) : IUIAutomationValuePattern;

        private sealed record HostRange(double CurrentMinimum, double CurrentMaximum, double CurrentValue)
            : IUIAutomationRangeValuePattern;

        private sealed record HostElement(
            IntPtr Window,
            int CurrentControlType,
            string CurrentName,
            string CurrentAutomationId,
            string CurrentClassName,
            HostValue? Value,
            HostRange? Range) : IUIAutomationElement
        {
            /// <summary>
            /// The scope is ignored, so Children and Descendants give the same elements, and a
            /// found element has nothing beneath it; UI Automation searches by the given scope.
            /// </summary>
            public IUIAutomationElementArray FindAll(TreeScope scope, IUIAutomationCondition condition)
            {
                var wanted = ((HostCondition)condition).ControlType;
                var found = new List<IUIAutomationElement>();
                // Only a window's root has descendants: the element lines of its handle.
                if (CurrentControlType == 0)
                {
                    foreach (var fields in StubHost.Lines("element"))
                    {
                        if (fields.Length < 7 || ParseHandle(fields[0]) != Window)
                        {
                            continue;
                        }

                        var element = new HostElement(
                            Window,
                            int.Parse(fields[1], CultureInfo.InvariantCulture),
                            fields[2],
                            fields[3],
                            fields[4],
                            fields[5].Length == 0 ? null : new HostValue(fields[5]),
                            ParseRange(fields[6]));
                        if (wanted is null || wanted == element.CurrentControlType)
                        {
                            found.Add(element);
                        }
                    }
                }

                return new HostElementArray(found);
            }

            public object? GetCurrentPattern(int patternId) => patternId switch
            {
                UIA_PatternIds.UIA_ValuePatternId => Value,
                UIA_PatternIds.UIA_RangeValuePatternId => Range,
                _ => null
            };

            private static IntPtr ParseHandle(string text) => (IntPtr)long.Parse(text, CultureInfo.InvariantCulture);

            private static HostRange? ParseRange(string text)
            {
                var parts = text.Split(',');
                return parts.Length == 3
                    ? new HostRange(
                        double.Parse(parts[0], CultureInfo.InvariantCulture),
                        double.Parse(parts[1], CultureInfo.InvariantCulture),
                        double.Parse(parts[2], CultureInfo.InvariantCulture))
                    : null;
            }
        }
    }
}
