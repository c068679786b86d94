/*
 * Kept in the entity's byte Status column; StatusObj casts between the two.
 */
namespace GALREVAN.BaseService.Entities.Enums;

public enum BaseCategoryStatus : byte
{
    Draft = 0,
    Published = 1
}
