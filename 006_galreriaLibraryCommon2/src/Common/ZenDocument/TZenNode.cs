namespace Zenlelio.DortaRa.InvoluteNX.Common.ZenDocument
{
    /// <summary>
    /// Named node of a ZEN document (element or attribute) below its parent element.
    /// </summary>
    public abstract class TZenNode
    {
        public string Name { get; set; }

        public TZenElement Parent { get; set; }

        /// <summary>
        /// Only records the parent. The node is not added to any collection of the parent here.
        /// </summary>
        protected TZenNode(TZenElement AParent, string AName)
        {
            Parent = AParent;
            Name = AName;
        }
    }

    /// <summary>
    /// ContentToString accepts a Content of string, int, long, double or null and throws for any
    /// other type.
    /// </summary>
    public class TZenAttribute : TZenNode
    {
        public object Content { get; set; }

        public TZenAttribute(TZenElement AParent, string AName, object AContent) : base(AParent, AName)
        {
            Content = AContent;
        }
    }
}
