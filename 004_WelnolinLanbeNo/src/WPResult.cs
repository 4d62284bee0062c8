/*
 * Immutable result value that pairs an ErrorCode with detailed text and optional localized text
 * and culture. It converts implicitly to bool, which is true only when Code equals
 * ErrorCode.Success, and it can be built implicitly from a Result's code and message.
 */
using System;
using System.Globalization;

namespace Welnolin.LanbeNo
{
 #region Struct: WPResult
 
 public struct WPResult
 {
  internal static readonly WPResult	NoOperation	= new WPResult(ErrorCode.NoOperation);
	internal static readonly WPResult NotImplemented = new WPResult(ErrorCode.NotImplemented);
	internal static readonly WPResult NotModified = new WPResult(ErrorCode.NotModified);
  /// <summary>
  /// Built as default(WPResult), so its text fields and culture are all null.
  /// </summary>
  internal static readonly WPResult Success = default(WPResult);
  
  public readonly ErrorCode Code;

  public readonly string DetailedText;

  public readonly string LocalizedText;

  
  private readonly CultureInfo m_Culture;
  
  public bool HaveLanguage
  {
   get
   {
    return (m_Culture != null);
   }
  }
  
  public string Language
  {
   get
   {
    return m_Culture?.Name;
   }
  }
  
  public bool HaveLocalizedText
  {
  get
  {
    return !string.IsNullOrEmpty(LocalizedText);
   }
  }
  private WPResult(ErrorCode code)
  {
    Code = code;
    // For a result made from a bare code, the code's enum name doubles as the detailed text.
    DetailedText = code.ToString();
    LocalizedText = null;

    m_Culture = null;
  }
  internal WPResult(ErrorCode code, string detailed, string localized = null, CultureInfo culture = null)
  {
    Code = code;
    DetailedText = detailed;
    LocalizedText = localized;
    
    m_Culture = culture;
  }

  public static implicit operator Boolean(WPResult @this)
  {
   return (@this.Code == ErrorCode.Success);
  }

  public static implicit operator WPResult(Result result)
  {
    return new WPResult(result.Code, result.Message);
  }

  public override string ToString()
  {
   // With no localized text, a null or empty DetailedText prints only the code name, such as the
   // default-built Success.
   if (string.IsNullOrEmpty(LocalizedText))
   {
    if (string.IsNullOrEmpty(DetailedText))
     return Code.ToString();
      
    return "[" + Code.ToString() + "] " + DetailedText;
   }
   
   // The culture may be null here, which leaves an empty slot before the semicolon, e.g. "[X]
   // detail (;text)".
   return "[" + Code.ToString() + "] " + DetailedText + " (" + m_Culture?.ToString() + ";" + LocalizedText + ")";
  }

  internal static WPResult FromCode(ErrorCode code)
  {
   return new WPResult(code);
  }
 }
   
 
 #endregion Struct: WPResult
}
