/*
 * An exception that carries a DfuFailure; its message is the failure's ToString text.
 */
using System;

namespace NordicDFU
{
    public class DfuFailureException : Exception
    {
        public DfuFailure Failure { get; }

        public DfuFailureException(DfuFailure failure) : base(failure.ToString())
        {
            Failure = failure;
        }
    }
}
