using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Xceed.FileSystem
{
  /// <summary>
  /// Which items a filter decides: the items listed, or the folders an operation descends into.
  /// </summary>
  public enum FilterScope
  {
    Item,
    Recurse
  }

  /// <summary>
  /// Narrows the items an operation lists. The filter parameters of the public methods take
  /// filters and wildcard strings such as "name.z*".
  /// </summary>
  public abstract class Filter
  {
    protected Filter( FilterScope scope )
    {
      m_scope = scope;
    }

    public FilterScope Scope
    {
      get { return m_scope; }
    }

    public abstract bool IsItemMatching( FileSystemItem item );

    #region Static methods

    public static Filter[] GetFiltersFromParams( object[] filters )
    {
      List<Filter> result = new List<Filter>();

      if( filters != null )
      {
        foreach( object filter in filters )
        {
          if( filter is Filter )
            result.Add( ( Filter )filter );
          else if( filter is string )
            result.Add( new NameFilter( ( string )filter ) );
          else if( filter != null )
            throw new ArgumentException( "A filter must be a Filter or a wildcard string.", "filters" );
        }
      }

      return result.ToArray();
    }

    public static bool IsItemMatchingAll( FileSystemItem item, Filter[] filters )
    {
      return Filter.IsItemMatchingAll( item, FilterScope.Item, filters );
    }

    /// <summary>
    /// True when every filter of the scope matches; no filter matches everything.
    /// </summary>
    public static bool IsItemMatchingAll( FileSystemItem item, FilterScope scope, Filter[] filters )
    {
      if( filters == null )
        return true;

      foreach( Filter filter in filters )
      {
        if( filter.Scope == scope && !filter.IsItemMatching( item ) )
          return false;
      }

      return true;
    }

    #endregion

    private FilterScope m_scope;
  }

  /// <summary>
  /// Matches the item's name against a wildcard: '*' any run of characters, '?' one character,
  /// case ignored.
  /// </summary>
  internal class NameFilter : Filter
  {
    public NameFilter( string wildcard )
      : base( FilterScope.Item )
    {
      m_regex = new Regex( "^" + Regex.Escape( wildcard ).Replace( @"\*", ".*" ).Replace( @"\?", "." ) + "$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant );
    }

    public override bool IsItemMatching( FileSystemItem item )
    {
      return m_regex.IsMatch( item.Name );
    }

    private Regex m_regex;
  }
}
