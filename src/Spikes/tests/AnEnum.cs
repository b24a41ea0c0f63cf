/*
 * Two-value enum in a tests namespace; VALUE1 is the zero default.
 */
namespace MilaLia.Neutro.Agent.tests
{
    enum AnEnum {
        VALUE1,
        VALUE2
    }
}
