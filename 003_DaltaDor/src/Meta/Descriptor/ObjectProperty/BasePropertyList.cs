/*
 * List-valued property: Value holds child BaseProperty readings instead of one int, and matching
 * and merging compare those children by their int Value.
 */
namespace DaltaDor.Meta.Descriptor.ObjectProperty
{
    using ProtoBuf;
    using DaltaDor.RCData;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    [ProtoInclude(650, typeof(ColorPropertyList))]
    [ProtoInclude(250, typeof(AccessoryPropertyList))]
    [ProtoContract(ImplicitFields = ImplicitFields.None)]
    public abstract class BasePropertyList : BaseProperty
    {
        /// <summary>
        /// Hides the inherited int Value; code that reaches a child through a BaseProperty
        /// reference, as the lambdas below do, still sees the int.
        /// </summary>
        [RCDataNameAttr("PropertyValues")]
        [ProtoMember(1)]
        public new List<BaseProperty> Value { get; set; }

        [RCDataNameAttr("Values")]
        public override List<int> LANBENEXValues {
            // Lists each child's int Value; assignments are ignored, so the children change only
            // through Value.
            get  => this.Value == null ? new List<int>() : this.Value?.Select(p => p.Value).ToList();
            set { }
        }
        protected BasePropertyList()
        {
        }

        public BasePropertyList(List<int> p_AllowedPropertyEnums, List<BaseProperty> p_Value = null) : base(p_AllowedPropertyEnums)
        {
            this.Value = p_Value ?? new List<BaseProperty>();
        }

        public override string ToString()
        {
            return this.Value != null ? String.Join(",", this.Value) : "Unknown";
        }

        /// <summary>
        /// Appends incoming readings whose Value is absent and merges the others into the first
        /// equal child. Own [2 at 40] with incoming [2 at 70, 6 at 20] becomes [2 at 70, 6 at 20].
        /// Appended items are the incoming objects themselves.
        /// </summary>
        public void MergePropertyList(List<BaseProperty> p_MergeFrom)
        {
            if(p_MergeFrom != null)
            {
                foreach (BaseProperty iProp in p_MergeFrom)
                {
                    if(!this.Value.Exists(p => p.Value == iProp.Value))
                    {
                        this.Value.Add(iProp);
                    }
                    else
                    {
                        this.Value.Where(p => p.Value == iProp.Value)?.FirstOrDefault()?.MergeProperty(iProp);
                    }
                }
            }
        }

        /// <summary>
        /// Matches when any filter enum equals any child Value, so filter [1, 3] matches children
        /// [3, 4]; a null child list never matches a non-empty filter.
        /// </summary>
        public override bool IsMatching(List<PropertyDetection> p_Filter)
        {
            if(p_Filter == null  || p_Filter.Count == 0)
            {
                return true;
            }

            var iDetectionList = this.Value?.Select(p => p.Value)?.ToList();
            if (iDetectionList == null)
            {
                return false;
            }

            var propertyValue = p_Filter.Select(p => p.PropertyEnum).ToList();
            return propertyValue.Intersect(iDetectionList).Count() > 0;
        }

    }
}
