/*
 * Defines the base entity shapes. IBaseEntity adds bin and deleted flags to the Id and ConsentKey
 * it takes from IKey, and IMainBaseEntity adds a name and title with their lingo keys.
 * MainBaseEntity implements that interface, and MainSubCategoryBaseEntity extends it with an
 * optional subcategory.
 */
#nullable disable
using Melvolin.Core.Domain.Interfaces;

namespace Melvolin.Core.Domain.Entities.Base;

public interface IBaseEntity : IKey
{
    bool IsBin { get; set; }
    bool Deleted { get; set; }
}

public interface IMainBaseEntity : IBaseEntity
{
    /// <summary>
    /// Name and Title are read-only here while both lingo keys are settable; MainBaseEntity gives
    /// all four setters.
    /// </summary>
    string Name { get; }
    string Title { get; }
    int? NameLingoKey { get; set; }
    int? TitleLingoKey { get; set; }
}

/// <summary>
/// A named record whose Name and Title are given lingo (translation) keys.
/// </summary>
public class MainBaseEntity : IMainBaseEntity
{
    public Guid Id { get; set; }
    public int ConsentKey { get; set; }
    public bool IsBin { get; set; }
    public bool Deleted { get; set; }
    public string Name { get; set; }
    public string Title { get; set; }
    public int? NameLingoKey { get; set; }
    public int? TitleLingoKey { get; set; }
}

/// <summary>
/// Carries MainBaseEntity's data without IsBin and Deleted, and implements no interface.
/// </summary>
public class MainBaseEntityModel
{
    public Guid Id { get; set; }
    public int ConsentKey { get; set; }
    public string Name { get; set; }
    public string Title { get; set; }
    public int? NameLingoKey { get; set; }
    public int? TitleLingoKey { get; set; }
}

public class MainSubCategoryBaseEntity : MainBaseEntity
{
    public Guid? SubCategoryId { get; set; }
}
