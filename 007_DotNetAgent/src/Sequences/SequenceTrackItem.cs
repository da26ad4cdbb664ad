namespace DotNetAgent.Sequences
{
    using System.IO;
    using System.Collections.Generic;
    using DotNetAgent.BasicTypes.JSON;
    using DotNetAgent.BasicTypes.Protocol;
    using DotNetAgent.BasicTypes.Config;
    using JSONAdaptor;

    /// <summary>
    /// This is a implementation of a hierarchical structure for intermediate track methods of an transaction
    /// </summary>
    public class SequenceTrackItem : IJSONWriter, IProtocolWriter
    {
        // the parameters to instantiate a track item
        private long startTime;
        private string itemName;
        private string component;
        private long duration;
        private long exclusive;
        private object details;
        private string spanId;

        // Track each method call as child of some parent. Classic composite pattern.
        private readonly List<SequenceTrackItem> children = null;
                
        /// <summary>
        /// Constructor for SequenceTrackItem with all the details of it
        /// </summary>
        public SequenceTrackItem(long startTime, string itemName, string component, long duration, long exclusive, object details, string spanId)
        {
            this.startTime = startTime;
            this.itemName = itemName;
            this.component = component;
            this.duration = duration;
            this.exclusive = exclusive;
            this.details = details;
            this.spanId = spanId;
            this.children = new List<SequenceTrackItem>();
        }

        /// <summary>
        /// Method to add a child in the Hierarchy of sequence track item
        /// </summary>
        public void AddChild(SequenceTrackItem item)
        {
            this.children.Add(item);
        }

        /// <summary>
        /// Method to subtract child method's durations for exclusive time calculation
        /// </summary>
        public void SubtractExclusiveDuration(long duration)
        {
            // Exclusive time is clamped at zero, so child durations that add up to more than this
            // item's own time never give a negative value. For example, 10 minus 12 stores 0.
            long result = this.exclusive - duration;
            this.exclusive = result < 0 ? 0L : result;
        }

        /// <summary>
        /// Method to write the track item to text writer for sending the data
        /// </summary>
        public void Write(TextWriter writer)
        {
            // Writes this item's own tuple first and then each child in order, so the output is a
            // flat depth-first sequence with no nesting markers.
            writer.Write(JSONFormatter.Instance.ToJSON(new object[] { this.startTime, this.itemName, this.component, this.duration, this.exclusive, this.details, this.spanId }));
            foreach (SequenceTrackItem item in this.children)
            {
                item.Write(writer);
            }
        }

        /// <summary>
        /// Getter for SequenceTrackItem children collection
        /// </summary>
        public List<SequenceTrackItem> Children
        {
            get { return this.children; }
        }

        /// <summary>
        /// Method to get JSON string formatted SequenceTrackItem
        /// </summary>
        public override string ToString()
        {
            System.Text.StringBuilder builder = new System.Text.StringBuilder();
            builder.Append("[");
            builder.Append(startTime);
            builder.Append(',').Append(itemName);
            builder.Append(',').Append(component);
            builder.Append(',').Append(duration);
            builder.Append(',').Append(exclusive);
            builder.Append(',').Append(details);
            builder.Append(',').Append(spanId);
            // Appends the list object itself, not the children's contents.
            builder.Append(',').Append(children);
            builder.Append("]");
            return builder.ToString();
        }

        /// <summary>
        /// Method to add JSON object of SequenceTrackItem
        /// </summary>
        public void AddJSONObject(IList<object> jsonList)
        {
            // The tuple order is startTime, name, component, duration, exclusive, details and then
            // optionally spanId, so a reader must match it by position.
            List<object> trackDetails = new List<object>();
            trackDetails.Add(startTime);
            trackDetails.Add(itemName);
            trackDetails.Add(component);
            trackDetails.Add(duration);
            trackDetails.Add(exclusive);
            trackDetails.Add(details);
            // The spanId slot is present only when log context tracking is on, so a tuple has
            // either six or seven fields before the children list.
            if (DotNetAgent.Instance.ConfigManager.GetCurrentConfig<IAgentConfig>().LogContextTrackingEnabled)
            trackDetails.Add(spanId);

            // Children always go into one nested list as the last element, even when it is empty,
            // so nesting is kept in this form, unlike the flat Write output.
            List<object> childDetails = new List<object>();
            foreach (SequenceTrackItem item in this.children)
            {
                item.AddJSONObject(childDetails);
            }
            trackDetails.Add(childDetails);

            jsonList.Add(trackDetails);
        }

        /// <summary>
        /// Clear SequenceTrackItem object
        /// </summary>
        public void Clear()
        {
            // Clears the whole subtree depth-first before emptying this list, so items still held
            // elsewhere also lose their children.
            foreach (SequenceTrackItem item in this.children)
            {
                item.Clear();
            }
            this.children.Clear();
        }
    }
}
