/*
 * Represents one timed call in a trace tree: start time, name, component, total and exclusive
 * duration, optional details and span id, plus child calls. Trees are built through AddChild and
 * are output either as a flat series of JSON arrays in pre-order through Write, or as nested lists
 * through AddJSONObject, where each node's children sit in a list at its end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;

using DotNetAgent.BasicTypes.Sequences;
using DotNetAgent.BasicTypes.JSON;
using DotNetAgent.BasicTypes.Protocol;
using DotNetAgent.BasicTypes.Config;

namespace DotNetAgent.Transactions
{
  public  class SequenceTrackItem:IJSONWriter, IProtocolWriter
    {

        private long startTime;

        private string itemName;

        private string component;

        private long duration;

        /// <summary>
        /// Time spent in this call alone; lowered through SubtractExclusiveDuration and never taken
        /// below zero.
        /// </summary>
        private long exclusive;

        private Object details;

        // Context Tracking
        private string spanId;

        private readonly List<SequenceTrackItem> children=null;

        public SequenceTrackItem(long startTime, string itemName, string component, long duration, long exclusive, Object details = null, string spanId = null)
        {
            this.startTime = startTime;
            this.itemName = itemName;
            this.component = component;
            this.duration = duration;
            this.exclusive = exclusive;
            this.details = details;
            this.spanId = spanId;
            children = new List<SequenceTrackItem>();
        }

        public void AddChild(SequenceTrackItem item)
        {
            children.Add(item);
        }

        public void SubtractExclusiveDuration(long duration)
        {
            long value = exclusive - duration;
            // Clamped at zero: an exclusive of 30 minus 45 gives 0, not -15.
            exclusive = value < 0 ? 0 : value;
        }

        public void Write(TextWriter writer)
        {
            // The seven fields always go out in this order, spanId included even when null; the
            // children follow as separate arrays, not nested inside this one.
            writer.Write(JSONAdaptor.JSONFormatter.Instance.ToJSON(new object[]{startTime, itemName, component, duration, exclusive, details, spanId }));
            foreach (SequenceTrackItem child in children)
            {
                child.Write(writer);
            }
        }

        public List<SequenceTrackItem> Children
        {
            get
            {
                return children;
            }
        }

        public override String ToString()
        {
            System.Text.StringBuilder buffer = new System.Text.StringBuilder();
            buffer.Append("[");
            buffer.Append(startTime);
            buffer.Append(',').Append(itemName);
            buffer.Append(',').Append(component);
            buffer.Append(',').Append(duration);
            buffer.Append(',').Append(exclusive);
            buffer.Append(',').Append(details);
            buffer.Append(',').Append(spanId);
            buffer.Append(',').Append(children);
            buffer.Append("]");
            return buffer.ToString();
        }

        public void AddJSONObject(IList<object> jsonList)
        {
            var jsonObject = new List<object>();
            jsonObject.Add(startTime);
            jsonObject.Add(itemName);
            jsonObject.Add(component);
            jsonObject.Add(duration);
            jsonObject.Add(exclusive);
            jsonObject.Add(details);
            // The span id is added only when context tracking is on, so a node has seven or eight
            // entries and readers must take the children list from the last position.
            if (Agent.Instance.ConfigManager.GetCurrentConfig<IAgentConfig>().LogContextTrackingEnabled)
            jsonObject.Add(spanId);
            IList<object> jsonChildsList = new List<object>();
            foreach (SequenceTrackItem child in children)
            {
                child.AddJSONObject(jsonChildsList);
            }
            jsonObject.Add(jsonChildsList);
            jsonList.Add(jsonObject);
        }

        public void Clear()
        {
            // Depth first: each child empties its own subtree before this list is emptied.
            foreach (SequenceTrackItem child in children)
            {
                child.Clear();
            }
            children.Clear();
        }
    }
}
