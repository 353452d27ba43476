namespace Zenlelio.DortaRa.InvoluteNX.Common
{
	#region IInformation

	public interface IInformation
	{
		string Text { get; set; }
		/// <summary>
		/// Text and Ident are both settable, while Sender below is read-only.
		/// </summary>
		string Ident { get; set; }

		/// <summary>
		/// Enables the evaluation system to retrieve additional information about the sender of this information object.
		/// </summary>
		object Sender
		{ get; }
	}

	#endregion
}
