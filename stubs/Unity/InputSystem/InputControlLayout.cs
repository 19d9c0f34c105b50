// Stand-in for UnityEngine.InputSystem.Layouts.InputControlLayout (Input System package): a device layout built in code
// (name, device type, state format and size, controls at byte offsets) that InputSystem.AddDevice builds devices from.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem.Layouts
{
    public class InputControlLayout
    {
        // One control of a layout, as the builder describes it.
        internal sealed class ControlItem
        {
            internal string m_Name;
            internal string m_Layout;
            internal string m_DisplayName;
            internal FourCC m_Format;
            internal uint m_Offset = uint.MaxValue;
        }

        internal string m_DisplayName;
        internal Type m_Type;
        internal FourCC m_StateFormat;
        internal int m_StateSizeInBytes;
        internal string m_BaseLayout;
        internal readonly List<ControlItem> m_Controls = new List<ControlItem>();

        public class Builder
        {
            internal readonly List<ControlItem> m_Controls = new List<ControlItem>();

            internal string name { get; set; }

            internal string displayName { get; set; }

            internal Type type { get; set; }

            internal FourCC stateFormat { get; set; }

            internal int stateSizeInBytes { get; set; }

            internal string extendsLayout { get; set; }

            public Builder WithName(string name)
            {
                this.name = name;
                return this;
            }

            public Builder WithDisplayName(string displayName)
            {
                this.displayName = displayName;
                return this;
            }

            public Builder WithType<T>() where T : InputControl
            {
                type = typeof(T);
                return this;
            }

            public Builder WithFormat(FourCC format)
            {
                stateFormat = format;
                return this;
            }

            public Builder WithSizeInBytes(int sizeInBytes)
            {
                stateSizeInBytes = sizeInBytes;
                return this;
            }

            public ControlBuilder AddControl(string name)
            {
                if (string.IsNullOrEmpty(name))
                {
                    throw new ArgumentException("Control name cannot be null or empty", nameof(name));
                }
                m_Controls.Add(new ControlItem { m_Name = name });
                return new ControlBuilder { m_Builder = this, m_Index = m_Controls.Count - 1 };
            }

            public InputControlLayout Build()
            {
                var layout = new InputControlLayout
                {
                    m_DisplayName = displayName,
                    m_Type = type ?? typeof(InputDevice),
                    m_StateFormat = stateFormat,
                    m_StateSizeInBytes = stateSizeInBytes,
                    m_BaseLayout = extendsLayout,
                };
                foreach (ControlItem item in m_Controls)
                {
                    layout.m_Controls.Add(new ControlItem
                    {
                        m_Name = item.m_Name,
                        m_Layout = item.m_Layout,
                        m_DisplayName = item.m_DisplayName,
                        m_Format = item.m_Format,
                        m_Offset = item.m_Offset,
                    });
                }
                return layout;
            }

            // Chained calls write through to the builder's control entry, so a copy of the struct edits the same control.
            public struct ControlBuilder
            {
                internal Builder m_Builder;
                internal int m_Index;

                ControlItem Item => m_Builder.m_Controls[m_Index];

                public ControlBuilder WithDisplayName(string displayName)
                {
                    Item.m_DisplayName = displayName;
                    return this;
                }

                public ControlBuilder WithLayout(string layout)
                {
                    Item.m_Layout = layout;
                    return this;
                }

                public ControlBuilder WithFormat(string format)
                {
                    Item.m_Format = new FourCC(format);
                    return this;
                }

                public ControlBuilder WithByteOffset(uint offset)
                {
                    Item.m_Offset = offset;
                    return this;
                }
            }
        }
    }
}
