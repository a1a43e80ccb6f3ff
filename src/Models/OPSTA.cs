/*
 * Operation status values INIT, RUN, OK and FAIL, numbered 0 to 3.
 */
namespace Ava6627DFU.Models;

public enum OPSTA
{
    INIT,
    RUN,
    OK,
    FAIL
}
