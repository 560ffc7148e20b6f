/*
 * These are the values DocumentEnhancer.Apply branches on.
 */
namespace AIFileAssistant.Core.DocumentScan;

/// <summary>纠偏后的增强方式，顺序与界面下拉框一致。</summary>
public enum DocumentFilterMode
{
    None,
    GrayscaleEnhance,
    MonoThreshold,
    MonoThresholdDenoise
}
