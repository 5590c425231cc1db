/*
 * Declares the four states a step in the updater window can show.
 */
using System.Windows;

namespace QuaroTec;

public enum StepState { Pending, Running, Done, Failed }
