/*
 * Contracts for a fetal AI inference proxy and its result codes. A model is created, inference is
 * started, and images are pushed with their stage, flip flags and frame time. Results are then
 * fetched, or a single image is run synchronously, and measurements can be applied to a recognised
 * plane. InferErrCode and MeasureErrorCode carry the status values.
 */
using System;
using Alsaren.Infrastructure.Application;
using Alsaren.Infrastructure.StateMachine;
using Alsaren.DataManager.Process;
using Alsaren.Infrastructure.DataTypes;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.Infrastructure;

namespace Alsaren.ProcessUnits.DisplayLib
{
	interface IVFetusProxy : IDisposable
	{
		bool InferEnabled { get; }
		bool MeasureEnabled { get; }
		bool InferStarted  { get; }
		/// <summary>
		/// Returns Success (0) when the model is ready; the other values name the licence or model
		/// loading problem.
		/// </summary>
		InferErrCode CreateAiModel();
		void DestroyAiModel();
		void StartInfer();
		void ShutDownInfer();
		/// <summary>
		/// Queues an image for the running inference; results are read separately through
		/// GetInferResult.
		/// </summary>
		int PushImage(
				 IntPtr inputImage, 
				 int imageWidth, 
				 int imageHeight, 
				 string stage, 
				 bool verticalFlip, 
				 bool horizontalFlip, 
				 double frameTime
				 );
		int GetInferResult(IntPtr obNavOut);
		int DestroyOBNavImage(IntPtr obNavOut);
		/// <summary>
		/// Runs inference on one image directly and writes into the given output.
		/// </summary>
		int InferSingleImage(
				 IntPtr inputImage, 
				 int imageWidth, 
				 int imageHeight, 
				 string stage, 
				 bool verticalFlip, 
				 bool horizontalFlip, 
				 double frameTime,
				IntPtr obNavOut
				);
		int ApplyMeasure(
				 IntPtr imagePtr, 
				 int imageWidth,
				 int imageHeight, 
				 bool verticalFlip,
				 int standPlaneId, 
				 float[] measureInfo, 
				 IntPtr measureResult);

	}

	/// <summary>
	/// Values 0 to 8 come from licence and model checks; 100 marks a failure inside inference.
	/// </summary>
	public enum InferErrCode
    {

		Success = 0,
		// 检测不到 VMind_Ultrasound 的 License
		LICENSE_NOT_FOUND = 1,
		// License 过期
		LICENSE_OUT_OF_DATE = 2,
		// License 由于其他原因不匹配
		MATCH_LICENSE_FAILED = 3,
		// 读取模型文件失败
		READ_MODEL_FAILED = 4,
		// 送入模型的有无效值
		INVALID_INPUT = 5,
		// 模型输出的推理结果不合法
		INVALID_OUPUT = 6,
		// 模型没有初始化
		MODEL_NOT_INITED = 7,
		// 需要 Professional 版本的 VMind_Ultrasound License
		VMind_Need_Professional_License = 8,
		// 推理出错
		ALSAREN_INFER_FAILED = 100

	};

	/// <summary>
	/// Zero means success; each nonzero value names one licence, session, input or inference
	/// problem.
	/// </summary>
	public enum MeasureErrorCode
    {
		OK = 0,					//正确
		NOTFOUND = 1,			// 未发现测量 License
		PERM = 2,				// 无权限
		CODECFAIL = 3,			// 编码错误
		OUTOFDATE = 4,			// 过了使用截止时间
		EXPIRED = 5,			// 过了可运行次数/时间
		MATCHFAIL = 6,			// 其他绑定到机器/操作系统的参数不匹配
		SESSFAIL = 7,			// 无 vk Session
		WRONGSTATE = 8,			// 状态异常
		NULLPOINTER = 9,		// 输入(输出)参数中有空指针
		INFERFAIL = 10,			// 图像推理异常
		ILLCHAR = 11,			// 非法字符
		OUTPUTINVALID = 12,		// 输出值不合法
		REGFAILED = 13,          //注册失败
		NeedProfessional = 14        //需要regostry选项

	};

}
