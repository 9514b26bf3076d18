/*
 * Holds optional settings for a SharePoint user custom action and copies them onto an existing
 * SPUserCustomAction through Fill.
 */
namespace My
{
	public struct SPUserCustomActionParam
	{

		#region Fields

		public string CommandUIExtension { get; set; }
		public string Description { get; set; }
		public string Group { get; set; }
		public string ImageUrl { get; set; }
		public string Location { get; set; }
		public string Name { get; set; }
		public string RegistrationId { get; set; }
		public Microsoft.SharePoint.SPUserCustomActionRegistrationType RegistrationType { get; set; }
		public Microsoft.SharePoint.SPBasePermissions Rights { get; set; }
		public string ScriptBlock { get; set; }
		public string ScriptSrc { get; set; }
		public int Sequence { get; set; }
		public string Title { get; set; }
		public string Url { get; set; }

		#endregion

		/// <summary>
		/// A string field overwrites the target only when it is non-null, so a null keeps the
		/// action's current value, while an empty string does overwrite it. Fill sets properties
		/// only and does not call Update on the action.
		/// </summary>
		public void Fill(Microsoft.SharePoint.SPUserCustomAction spUserCustomAction)
		{
			if (CommandUIExtension != null)
				spUserCustomAction.CommandUIExtension = CommandUIExtension;

			if (Description != null)
				spUserCustomAction.Description = Description;

			if (Group != null)
				spUserCustomAction.Group = Group;

			if (ImageUrl != null)
				spUserCustomAction.ImageUrl = ImageUrl;

			if (Location != null)
				spUserCustomAction.Location = Location;

			if (Name != null)
				spUserCustomAction.Name = Name;

			if (RegistrationId != null)
				spUserCustomAction.RegistrationId = RegistrationId;

			// RegistrationType, Rights and Sequence are value types with no null check, so they
			// are always written. A param left at its defaults sets Sequence to 0 and both enums
			// to their zero value.
			spUserCustomAction.RegistrationType = RegistrationType;

			spUserCustomAction.Rights = Rights;

			if (ScriptBlock != null)
				spUserCustomAction.ScriptBlock = ScriptBlock;

			if (ScriptSrc != null)
				spUserCustomAction.ScriptSrc = ScriptSrc;

			spUserCustomAction.Sequence = Sequence;

			if (Title != null)
				spUserCustomAction.Title = Title;

			if (Url != null)
				spUserCustomAction.Url = Url;
		}

	}
}		// namespace My
