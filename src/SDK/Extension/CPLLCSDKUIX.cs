/*
 * Builds the markup text of device UI pages from small string helpers. Value helpers mark a name
 * as a binding {{name}}, a translation key _, a fixed name $, a variable ! or a command @.
 * Attribute helpers turn values into name="value" pairs with a trailing space and drop the pair
 * when the value is null or empty. Element helpers emit indented tags, headers and route and page
 * wrappers, which callers concatenate in document order. The button factories copy open, close and
 * stop texts from device settings into button descriptions.
 */
using System;

using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Platform;

namespace SOLNOTEC.SDK.Extension
	{
	public static class CPLLCSDKUIX
		{
		/// <summary>
		/// Every line break these helpers write is CRLF.
		/// </summary>
		public const string cEOL = "\r\n";
		public const int tabIndent = 3; // indent of a nested element
		public const string elementSelector = "selector";
		public const string elementButton = "buttonItem";

		// UIX

		public static string uiRemoveSpaces( string input )
			{
			return input.Replace( " ", string.Empty );
			}

		public static string uiSingular( string input )
			{
			// Drops a plural ending. "classes" ends in "sses" and loses two characters to give
			// "class"; words ending in "ss" or not in "s" stay unchanged; "fans" becomes "fan".
			if( input.EndsWith( "sses" ) )
				return input.Substring( 0, input.Length - 2 );

			if( input.EndsWith( "ss" ) || !input.EndsWith( "s" ) )
				return input;

			return input.Substring( 0, input.Length - 1 );
			}

		public static string bind( string property )
			{
			return "{{" + property + "}}";
			}

		public static string translate( string key )
			{
			return "_" + key;
			}

		public static string fixedName( string name )
			{
			return "$" + name;
			}

		public static string fixedBool( bool value )
			{
			return value ? "true" : "false";
			}

		public static string variable( string name )
			{
			return "!" + name;
			}

		public static string command( string name )
			{
			return "@" + name;
			}

		// the contact text of a disabled device
		public static string enableDisable()
			{
			// Yields the translation key _DEVICE_DISABLED.
			return translate( "DEVICE_DISABLED" );
			}

		public static string navigate( string target )
			{
			// Null or empty passes through, so uiNavigation and uiTile then omit the navigate
			// attribute.
			if( string.IsNullOrEmpty( target ) )
				return target;

			// Back, absolute and dnav targets are kept as given; anything else becomes a root
			// route, for example "settings" becomes "/settings".
			if( ( target == "_back" ) || target.StartsWith( "/" ) || target.StartsWith( "_dnav" ) )
				return target;

			return "/" + target;
			}

		// Tasks - UIX

		public static string uiHeader( bool home = false, bool room = true )
			{
			// home sets the visibility of the home button and room sets whether it shows the room
			// button.
			string fixedHome = fixedBool( home );
			string fixedRoom = fixedBool( room );

			string uiHeader = "" +
				"<!-- Header -->" + string.Format( "<header{0}>{1}", " ", cEOL ) +
					string.Format( "    <ui-room-header-bar{0}>{1}", " ", cEOL ) +
					string.Format( "        <room-back-button{0}/>{1}", " ", cEOL ) +
					string.Format( "        <title{0}/>{1}", " ", cEOL ) +
					string.Format( "        <room-home-button visible-hold-time=\"600\" on-hold=\"navigateHome\" visible=\"{1}\" show-room-button=\"{2}\"{0}>{3}", " ", fixedHome, fixedRoom, cEOL ) +
					string.Format( "            <help-button visible=\"false\"{0} />{1}", " ", cEOL ) +
					string.Format( "        </room-home-button>{0}", cEOL ) +
					string.Format( "        <save-button visible=\"false\"{0} />{1}", " ", cEOL ) +
					string.Format( "    </ui-room-header-bar>{0}", cEOL ) +
					string.Format( "</header>{0}", cEOL );

			return uiHeader;
			}

		public static string uiHeader( bool home = false, bool room = true, bool click = false, bool tile = false, bool pin = false )
			{
			// Home or pin turns off click and tile, and tile survives only together with click. So
			// tile-only output needs click and tile true with home and pin false.
			if( home | pin )
				{
				click = false;
				tile = false;
				}

			if( !click & tile )
				{
				tile = false;
				}

			string fixedHome = fixedBool( home );
			string fixedRoom = fixedBool( room );
			// tileOnly="false" is written whenever tile ends up false, and click="true" only when
			// click survives. Click true with tile true gives a click attribute and no tileOnly;
			// click false with tile true gives tileOnly false and no click.
			string fixedTile = tile ? string.Empty : "$tileOnly=\"false\" ";
			if( !tile && !click )
				fixedTile = "$tileOnly=\"false\" ";
			string fixedClick = !click ? string.Empty : "$click=\"true\" ";

			// Unlike the two-argument overload, this adds a routed template with navigation
			// globals and a panel back element, and a dropdown holding a dpad inside the help
			// button.
			string uiHeader = "" +
				"<!-- Header -->" + string.Format( "<header{0}>{1}", " ", cEOL ) +
					string.Format( "    <template router=\"#\">{0}", cEOL ) +
					string.Format( "        <dnav-globals{0} />{1}", " ", cEOL ) +
					string.Format( "        <panel-back {0}{1}{2}/>{3}", " ", fixedTile, fixedClick, cEOL ) +
					string.Format( "    </template>{0}", cEOL ) +
					string.Format( "    <ui-room-header-bar{0}>{1}", " ", cEOL ) +
					string.Format( "        <room-back-button{0} on-hold=\"home\" visible=\"{1}\" show-room-button=\"{2}\" />{3}", " ", fixedHome, fixedRoom, cEOL ) +
					string.Format( "        <title{0}/>{1}", " ", cEOL ) +
					string.Format( "        <room-home-button visible-hold-time=\"600\" on-hold=\"navigateHome\" visible=\"{1}\" show-room-button=\"{2}\"{0}>{3}", " ", fixedHome, fixedRoom, cEOL ) +
					string.Format( "            <help-button visible=\"false\"{0}>{1}", " ", cEOL ) +
					string.Format( "                <ui-dropdown-button width=\"300px\" height=\"300px\" align=\"right\"{0}>{1}", " ", cEOL ) +
					string.Format( "                    <dpad $keypad=\"false\"{0} />{1}", " ", cEOL ) +
					string.Format( "                </ui-dropdown-button>{0}", cEOL ) +
					string.Format( "            </help-button>{0}", cEOL ) +
					string.Format( "        </room-home-button>{0}", cEOL ) +
					string.Format( "        <save-button visible=\"false\"{0} />{1}", " ", cEOL ) +
					string.Format( "    </ui-room-header-bar>{0}", cEOL ) +
					string.Format( "</header>{0}", cEOL );

			return uiHeader;
			}

		public static string uiTile( bool home, bool room, string icon, string status = null, string action = null, string navigation = null, string secondaryIcon = null, string altIconText = null, int indent = 3 )
			{
			// $home and $room are always written because fixedBool never returns empty. on-click
			// appears only when an action is given, and the element closes itself with />.
			return
				uiBeginOfLine( "local-button", indent ) +
				uiAttribute( "icon", icon ) +
				uiAttribute( "alt-icon-text", altIconText ) +
				uiAttribute( "subtitle", status ) +
				uiAttribute( "on-click", string.IsNullOrEmpty( action ) ? null : command( action ) ) +
				uiAttribute( "navigate", navigate( navigation ) ) +
				uiAttribute( "$icon2", secondaryIcon ) +
				uiAttribute( "$home", fixedBool( home ) ) +
				uiAttribute( "$room", fixedBool( room ) ) +
				uiEndofLine();
			}

		// Tasks - UIX

		public static string uiPageBegin( string page, bool isDefault = false )
			{
			string fixedIsDefault = fixedBool( isDefault );

			// Opens a route at #/page with its default flag, plus an inner page; uiPageEnd closes
			// both.
			return string.Format( "<!-- {0} -->{1}<route path=\"#/{0}\" $default=\"{2}\">{1}", page, cEOL, uiRemoveSpaces( fixedIsDefault ) ) +
				string.Format( "    <page>{0}", cEOL );
			}

		public static string uiPageSubTitle( string page )
			{
			return page + " Accessories";
			}

		public static string uiPageBegin( string page, string title, string inputParameters = null )
			{
			// Opens a route, an outer page with the title, a sliding router-pages element and an
			// inner page titled "<page> Accessories". Input parameters add a details page type and
			// data-input; the verbatim string keeps its backslash, so the output reads
			// \$page-type.
			return string.Format( "<!-- {1} -->{0}<route path=\"#/{1}\">", " ", page ) +
				@"<page title=""" + title + @""">" +
					@"<router-pages slide>" +
						@"<!-- Device Page -->" +
						@"<page title=""" + uiPageSubTitle( page ) + @"""" + 
							( string.IsNullOrEmpty( inputParameters ) ? string.Empty : @" \$page-type=""details"" data-input=""" + inputParameters + @"""" ) +
							@">" +
				string.Format( "    <page>{0}", cEOL )
				;
			}

		public static string uiPageEnd()
			{
			return string.Format( "    </page>{0}", cEOL ) +
				string.Format( "</route>{0}", cEOL )
				;
			}

		public static string uiAlertsBegin( int indent = 3 )
			{
			return new String( ' ', indent ) + "<alert id=\"alert\">";
			}

		public static string uiAlertsEnd( int indent = 3 )
			{
			return new String( ' ', indent ) + "</alert>";
			}

		public static string uiFooter( string alerts = "" )
			{
			// Closes router-pages and then a page. Without alerts an empty CDATA comment is
			// written; with alerts they are wrapped in an alert element at an indent of 3.
			return string.Format( "</router-pages>{0}", cEOL ) +
				( string.IsNullOrEmpty( alerts ) ? string.Format( "<!--[CDATA[ {0}]]-->{0}", cEOL ) : uiAlertsBegin() + alerts + uiAlertsEnd() ) +
				"</page>" + cEOL;
			}

		public static string uiControlGroupBegin( int indent = 12 )
			{
			// Rows default to 12 spaces and button groups to 15, one tabIndent deeper.
			return new String( ' ', indent ) + "<row>";
			}

		public static string uiControlGroupBegin( string visible, int indent = 12 )
			{
			return new String( ' ', indent ) + "<row" + uiVisible( visible ) + ">";
			}

		public static string uiButtonGroupBegin( int indent = 15 )
			{
			return new String( ' ', indent ) + "<button-group>";
			}

		public static string uiButtonGroupBegin( string visible, int indent = 15 )
			{
			return new String( ' ', indent ) + "<button-group" + uiVisible( visible ) + ">";
			}

		public static string uiButtonGroupEnd( int indent = 15 )
			{
			return new String( ' ', indent ) + "</button-group>";
			}

		public static string uiControlGroupEnd( int indent = 12 )
			{
			return new String( ' ', indent ) + "</row>";
			}

		public static string uiBeginOfLine( string element, int indent )
			{
			// Leaves the tag open with a trailing space so attribute helpers can follow;
			// uiEndofLine then closes it.
			return string.Format( "{0}<{1} ", new String( ' ', indent ), element );
			}

		public static string uiBeginOfLine( int indent )
			{
			return new String( ' ', indent ) ?? string.Empty;
			}

		public static string uiNewLine( int indent )
			{
			return cEOL + new String( ' ', indent );
			}

		public static string uiEndofLine( bool close = true )
			{
			// With close false only the line break is written, and the caller finishes the tag.
			return ( close ? "/>" : string.Empty ) + cEOL;
			}

		public static string uiEndElement( string element, int indent )
			{
			return new String( ' ', indent ) + "</" + element + ">";
			}

		public static string uiAttribute( string name, string value )
			{
			// Callers can pass optional values unchecked, since null or empty drops the pair.
			// Otherwise the pair ends with a space, so icon and fan give icon="fan" followed by a
			// space.
			if( string.IsNullOrEmpty( value ) )
				return string.Empty;

			return name + "=" + "\"" + value + "\" ";
			}

		public static string uiBound( string name, string property )
			{
			// For example subtitle and speed give subtitle="{{speed}}" followed by a space.
			return uiAttribute( name, bind( property ) );
			}

		public static string uiCommand( string name, string command )
			{
			return uiAttribute( name, CPLLCSDKUIX.command( command ) );
			}

		public static string uiFixedBool( string name, bool value )
			{
			return uiAttribute( name, fixedBool( value ) );
			}

		public static string uiId( string id )
			{
			// Unlike uiAttribute, this writes the id even when it is empty.
			return "id=\"" + id + "\" ";
			}

		public static string uiIcon( string property )
			{
			return uiBound( "icon", property );
			}

		public static string uiStatus( string property )
			{
			return uiBound( "subtitle", property );
			}

		public static string uiStatusIcon( string property )
			{
			return uiBound( "status-icon", property );
			}

		public static string uiLabel( string property )
			{
			return uiBound( "label", property );
			}

		public static string uiSecondaryLabel( string property )
			{
			return uiBound( "$secondLabel", property );
			}

		public static string uiValue( string property )
			{
			return uiBound( "value", property );
			}

		public static string uiToggleValue( string property )
			{
			return uiBound( "checked", property );
			}

		public static string uiSliderValue( string property )
			{
			// Names written as \\$ in these literals reach the output as a backslash followed by
			// $.
			return uiBound( "\\$slider", property );
			}

		public static string uiTitle( string property )
			{
			return uiBound( "title", property );
			}

		public static string uiLine1Label( string property )
			{
			return uiBound( "$line1", property );
			}

		public static string uiLine2Label( string property )
			{
			return uiBound( "$line2", property );
			}

		public static string uiLine3Label( string property )
			{
			return uiBound( "$line3", property );
			}

		public static string uiButtonLabel( string property )
			{
			return uiBound( "button-text", property );
			}

		public static string uiVisible( string property )
			{
			return uiBound( "\\$visible", property );
			}

		public static string uiEnabled( string property )
			{
			return uiBound( "enabled", property );
			}

		public static string uiFormat( string property )
			{
			return uiBound( "format", property );
			}

		public static string uiRadialValue( string property )
			{
			return uiBound( "\\$radialValue", property );
			}

		public static string uiGaugeFillColor( string property )
			{
			return uiBound( "\\$gauge-color", property );
			}

		public static string uiErrorText( string property )
			{
			return uiBound( "errorText", property );
			}

		public static string uiSource( string property )
			{
			return uiBound( "source", property );
			}

		public static string uiMessageLabel( string property )
			{
			return uiBound( "\\$message", property );
			}

		public static string uiProceedButtonLabel( string property )
			{
			return uiBound( "\\$proceedButtonLabel", property );
			}

		public static string uiCancelButtonLabel( string property )
			{
			return uiBound( "\\$cancelButtonLabel", property );
			}

		public static string uiItemLabel( string subProperty )
			{
			// Puts a $ inside the braces, so name gives item-text="{{$name}}".
			return uiAttribute( "item-text", "{{$" + subProperty + "}}" );
			}

		public static string uiAction( string command )
			{
			// Each action kind has its own attribute name, and the command gets the @ prefix, so
			// toggle gives on-click="@toggle".
			return uiCommand( "on-click", command );
			}

		public static string uiButtonAction( string command )
			{
			return uiCommand( "on-pressed", command );
			}

		public static string uiProceedAction( string command )
			{
			return uiCommand( "\\$proceed", command );
			}

		public static string uiButtonPressAction( string command )
			{
			return uiCommand( "\\$press", command );
			}

		public static string uiDNAVAction( string name, string command )
			{
			return uiCommand( name, command );
			}

		public static string uiNavigation( string target )
			{
			return uiAttribute( "navigate", navigate( target ) );
			}

		public static string uiActionParameters( string parameters )
			{
			return uiAttribute( "\\$actionParameters", parameters );
			}

		public static string uiNavigationParameters( string parameters )
			{
			return uiAttribute( "\\$navigationParameters", parameters );
			}

		public static string uiInputParameters( string parameters )
			{
			return uiAttribute( "\\$page-input", parameters );
			}

		public static string cleanIt( string input )
			{
			// Removes every underscore, so OPEN_NOW becomes OPENNOW.
			return input.Replace( "_", string.Empty );
			}

		// SDKUIXButtons

		public static CPLLCSDKUIXButton openButton( CPLLCSDKDeviceSettings settings )
			{
			// The open button's moving text comes from uiClosing, and the close button's from
			// uiOpening.
			return new CPLLCSDKUIXButton
				{
				icon = settings.iconOpen,
				text = settings.textOpen,
				uiText = cleanIt( settings.uiOpen ),
				uiFeedback = cleanIt( settings.uiOpenFeedback ),
				uiMoving = cleanIt( settings.uiClosing ),
				active = settings.hasOpen,
				};
			}

		public static CPLLCSDKUIXButton closeButton( CPLLCSDKDeviceSettings settings )
			{
			return new CPLLCSDKUIXButton
				{
				icon = settings.iconClose,
				text = settings.textClose,
				uiText = cleanIt( settings.uiClose ),
				uiFeedback = cleanIt( settings.uiCloseFeedback ),
				uiMoving = cleanIt( settings.uiOpening ),
				active = settings.hasClose,
				};
			}

		public static CPLLCSDKUIXButton stopButton( SOLNOTECBaseDeviceOpenCloseStop device, CPLLCSDKDeviceSettings settings )
			{
			// Stop takes its active flag from the device's hasStop, not from settings, and uses
			// uiStop for both text and moving text.
			return new CPLLCSDKUIXButton
				{
				icon = settings.iconStop,
				text = settings.textStop,
				uiText = cleanIt( settings.uiStop ),
				uiFeedback = cleanIt( settings.uiStopFeedback ),
				uiMoving = cleanIt( settings.uiStop ),
				active = device.hasStop,
				};
			}
		}
	}
