/*
 * Save result codes: OK is zero, and the other members take distinct values from 201 to 213.
 */
namespace ZenmeNia {
    public enum SaveReturnCode {
        OK = 0,
        /// <summary>
        /// None is 201 rather than zero, so it is not equal to OK.
        /// </summary>
        None = 201,
        UnknownSaveMethod = 202,
        InvalidOutputDirectory = 203,
        CannotComputeRealDir = 204,
        ExcValidOutputDirectory = 205,
        SaveDirectoryNotExists = 206,
        DirectoryIsNull = 207,
        CannotStoreNull = 208,
        DocContentNull = 209,
        ExcInGetDoc = 210,
        ExcInFileWrite = 211,
        FileExist = 212,
        Copy001OutOfTries = 213
    }
}
