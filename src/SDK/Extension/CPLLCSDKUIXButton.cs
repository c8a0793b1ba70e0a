/*
 * Holds the description of one UI button: its position, id, icon, label, feedback and moving
 * texts, and flags for action, navigation, attributes and status icon. Each property reads and
 * writes its backing field unchecked. Strings start empty, hasAction starts true and the other
 * flags start false.
 */
namespace SOLNOTEC.SDK.Extension
	{
	public class CPLLCSDKUIXButton
		{
		// Build Texts
		private int index_;
		private string id_ = string.Empty;
		private string icon_ = string.Empty;
		private string text_ = string.Empty;
		private string uiText_ = string.Empty;
		private string uiFeedback_ = string.Empty;
		private string uiMoving_ = string.Empty;

		// Build Texts - Params
		private bool active_ = false;
		private bool hasAction_ = true;
		private string actionParameters_ = string.Empty;
		private bool hasNavigation_ = false;
		private string navigation_ = string.Empty;
		private string navigationParameters_ = string.Empty;
		/// <summary>
		/// These flags are plain values; nothing in this type acts on them.
		/// </summary>
		private bool noAttributes_ = false;
		private bool hasStatusIcon_ = false;

		// Build Texts
		public int index
			{
			get { return index_; }
			set { index_ = value; }
			}

		public string id
			{
			get { return id_; }
			set { id_ = value; }
			}

		public string icon
			{
			get { return icon_; }
			set { icon_ = value; }
			}

		public string text
			{
			get { return text_; }
			set { text_ = value; }
			}

		public string uiText
			{
			get { return uiText_; }
			set { uiText_ = value; }
			}

		public string uiFeedback
			{
			get { return uiFeedback_; }
			set { uiFeedback_ = value; }
			}

		public string uiMoving
			{
			get { return uiMoving_; }
			set { uiMoving_ = value; }
			}

		// Build Texts - Params
		public bool active
			{
			get { return active_; }
			set { active_ = value; }
			}

		public bool hasAction
			{
			get { return hasAction_; }
			set { hasAction_ = value; }
			}

		public string actionParameters
			{
			get { return actionParameters_; }
			set { actionParameters_ = value; }
			}

		public bool hasNavigation
			{
			get { return hasNavigation_; }
			set { hasNavigation_ = value; }
			}

		public string navigation
			{
			get { return navigation_; }
			set { navigation_ = value; }
			}

		public string navigationParameters
			{
			get { return navigationParameters_; }
			set { navigationParameters_ = value; }
			}

		public bool noAttributes
			{
			get { return noAttributes_; }
			set { noAttributes_ = value; }
			}

		public bool hasStatusIcon
			{
			get { return hasStatusIcon_; }
			set { hasStatusIcon_ = value; }
			}

		public override string ToString()
			{
			// Joins index, id, icon, text, active, navigation and hasAction with colons. A button
			// with index 0, icon fan, text ON, active true and empty id and navigation gives
			// 0::fan:ON:True::True.
			return string.Format( "{0}:{1}:{2}:{3}:{4}:{5}:{6}", index, id, icon, text, active, navigation, hasAction );
			}
		}
	}
