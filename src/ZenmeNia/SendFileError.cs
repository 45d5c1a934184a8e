/*
 * File-send result codes: OK is zero, NoFile is -1, and the rest use 102 to 109.
 */
namespace ZenmeNia
{
    public enum SendFileError
    {
        /// <summary>
        /// NoFile is the only negative value, outside the 1xx range.
        /// </summary>
        NoFile              = -1,
        OK                  = 0,
        UnknownMethod       = 102,
        InputDirectoryNotExists    = 103,
        CannotCreateWorkDirectory         = 104,
        CannotCreateArchiveDirectory      = 105,
        ErrorLoading                = 106,
        CannotMoveToWorkDir         = 107,
        ErrorMovingToArchive        = 108,
        NotActive                   = 109
    }

}
