-- Sets the nested-set numbers (c_left, c_right, c_level) of the categories of one application and
-- type from their ParentId. Roots are at level 1; a category whose parent is deleted counts as a
-- root. Siblings follow SortOrder, then Name. The roots are numbered one after another, so every
-- category's [c_left, c_right] holds exactly the categories below it.
-- Written in SQL that SQL Server and SQLite both accept.
CREATE PROCEDURE CategoriesReorder
    @ApplicationId UNIQUEIDENTIFIER,
    @Type NVARCHAR(256)
AS
BEGIN
    WITH Live AS (
        SELECT Id, ParentId,
               -- One rank over all the categories orders any set of siblings as it orders them all.
               CAST(1000000 + ROW_NUMBER() OVER (ORDER BY SortOrder, Name, Id) AS NVARCHAR(20)) AS SortKey
        FROM Categories
        WHERE ApplicationId = @ApplicationId AND [Type] = @Type AND IsDeleted = 0
    ),
    Tree AS (
        SELECT Id, 1 AS Depth, CAST(SortKey AS NVARCHAR(4000)) AS TreePath
        FROM Live
        WHERE ParentId IS NULL OR ParentId NOT IN (SELECT Id FROM Live)
        UNION ALL
        SELECT Live.Id, Tree.Depth + 1, CAST(CONCAT(Tree.TreePath, Live.SortKey) AS NVARCHAR(4000))
        FROM Live
        INNER JOIN Tree ON Live.ParentId = Tree.Id
    ),
    Ordered AS (
        SELECT Id, Depth, TreePath, ROW_NUMBER() OVER (ORDER BY TreePath) - 1 AS Visited
        FROM Tree
    ),
    Bounds AS (
        -- Before a category come Visited categories: those closed already (all but its Depth - 1
        -- ancestors) count two numbers each, the ancestors one.
        SELECT Id, Depth, 2 * Visited - (Depth - 1) + 1 AS LeftBound,
               (SELECT COUNT(*) FROM Ordered AS Below WHERE Below.TreePath LIKE CONCAT(Ordered.TreePath, '%')) AS Size
        FROM Ordered
    )
    UPDATE Categories
    SET c_left = Bounds.LeftBound, c_right = Bounds.LeftBound + 2 * Bounds.Size - 1, c_level = Bounds.Depth
    FROM Bounds
    WHERE Categories.Id = Bounds.Id;
END
