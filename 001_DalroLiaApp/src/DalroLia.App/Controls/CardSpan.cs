/*
 * Defines a two-member enumeration whose default value is Single.
 */
namespace DalroLia.App.Controls;

public enum CardSpan { Single, Full }
