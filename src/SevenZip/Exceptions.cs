/*
 * Defines two exception types that each carry a fixed message and no other data.
 */
using System;

namespace SevenZip
{
    class DataErrorException: ApplicationException
    {
        public DataErrorException(): base("Data Error") {}
    }

    class InvalidParamException: ApplicationException
    {
        public InvalidParamException(): base("Invalid Parameter") {}

    }
}
