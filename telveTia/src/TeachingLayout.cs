/*
 * Names four teaching layout choices: Classic, Sides, Focus and Minimal.
 */
using System.Text.Json.Serialization;

namespace telveTia;

public enum TeachingLayout
{
    Classic,
    Sides,
    Focus,
    Minimal
}
