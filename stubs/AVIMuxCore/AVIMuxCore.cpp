// Stand-in for the native AVIMuxCore library (AVIMuxCore.dll), which is not in the repository.
// It reads the RIFF headers of WAVE and AVI files, lists a small table of its own video and audio
// codecs, and builds output files without DirectShow: audio streams of PCM sources are mixed into
// a PCM WAVE file, and a video stream's source file is copied. It encodes nothing; the video codec
// and audio format settings are taken and not applied.
//
// Linux:   g++ -std=c++17 -O2 -shared -fPIC -pthread -o libAVIMuxCore.so AVIMuxCore.cpp
// Windows: x86_64-w64-mingw32-g++-posix -std=c++17 -O2 -shared -static -o AVIMuxCore.dll AVIMuxCore.cpp

#include <algorithm>
#include <atomic>
#include <chrono>
#include <condition_variable>
#include <cctype>
#include <cstdint>
#include <cstring>
#include <filesystem>
#include <fstream>
#include <memory>
#include <mutex>
#include <string>
#include <thread>
#include <vector>

#ifdef _WIN32
#define AVIMUX_EXPORT extern "C" __declspec(dllexport)
#define AVIMUX_CALL __stdcall
#else
#define AVIMUX_EXPORT extern "C" __attribute__((visibility("default")))
#define AVIMUX_CALL
#endif

namespace fs = std::filesystem;

typedef int32_t BOOL32;
typedef uint32_t HRESULT32;

static const HRESULT32 S_OK_ = 0;
static const HRESULT32 S_FALSE_ = 1;
static const HRESULT32 E_NOINTERFACE_ = 0x80004002;
static const HRESULT32 E_FAIL_ = 0x80004005;
static const HRESULT32 E_FILENOTFOUND_ = 0x80070002;
static const HRESULT32 E_INUSE_ = 0x800700AA;

struct GUID_
{
	uint32_t Data1;
	uint16_t Data2;
	uint16_t Data3;
	uint8_t Data4[8];
};

static bool SameGuid(const GUID_& a, const GUID_& b)
{
	return memcmp(&a, &b, sizeof(GUID_)) == 0;
}

static const GUID_ IID_IUnknown_ = {0x00000000, 0x0000, 0x0000, {0xC0, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x46}};
static const GUID_ IID_IBuilder_ = {0xB1580E0A, 0x149D, 0x4b50, {0xA3, 0x87, 0x71, 0xFC, 0x99, 0xCC, 0x7D, 0xAA}};
static const GUID_ IID_IFileInfoReader_ = {0x92189200, 0xBFDC, 0x4ecd, {0xB6, 0xCC, 0x2F, 0x8B, 0xD2, 0xDE, 0x16, 0x2A}};
static const GUID_ IID_IVideoCodec_ = {0x759E7909, 0x368C, 0x41db, {0x83, 0x60, 0x6C, 0x7E, 0xF5, 0x24, 0x42, 0xFF}};
static const GUID_ IID_IVCMList_ = {0x1F717E40, 0xF19C, 0x4A04, {0x8B, 0xD6, 0x9C, 0xFD, 0x20, 0x64, 0x88, 0x62}};
static const GUID_ IID_IACMList_ = {0x5CFC27ED, 0xEE12, 0x42F7, {0x9D, 0x10, 0xFE, 0xDF, 0x38, 0x11, 0x96, 0x0E}};
static const GUID_ IID_IAudioCodec_ = {0x1BB5257B, 0x261F, 0x43A9, {0xBE, 0x8A, 0xC6, 0x37, 0x36, 0xE5, 0xA4, 0xA6}};

static const GUID_ MEDIATYPE_Video_ = {0x73646976, 0x0000, 0x0010, {0x80, 0x00, 0x00, 0xAA, 0x00, 0x38, 0x9B, 0x71}};
static const GUID_ MEDIATYPE_Audio_ = {0x73647561, 0x0000, 0x0010, {0x80, 0x00, 0x00, 0xAA, 0x00, 0x38, 0x9B, 0x71}};
static const GUID_ FORMAT_VideoInfo_ = {0x05589f80, 0xC356, 0x11CE, {0xBF, 0x01, 0x00, 0xAA, 0x00, 0x55, 0x59, 0x5A}};
static const GUID_ FORMAT_WaveFormatEx_ = {0x05589f81, 0xC356, 0x11CE, {0xBF, 0x01, 0x00, 0xAA, 0x00, 0x55, 0x59, 0x5A}};

static constexpr uint32_t FCC(char a, char b, char c, char d)
{
	return (uint32_t)(uint8_t)a | ((uint32_t)(uint8_t)b << 8) | ((uint32_t)(uint8_t)c << 16) | ((uint32_t)(uint8_t)d << 24);
}

// Structures as the C# side lays them out (Pack = 4).
#pragma pack(push, 4)
struct VCM_Desc
{
	uint32_t fcc;
	const char16_t* FriendlyName;
	BOOL32 CanCompress;
};

struct ACM_Desc
{
	intptr_t ID;
	const char16_t* FriendlyName;
};

struct AudioFormatDesc
{
	const uint8_t* fmt;
	const char16_t* TagName;
	const char16_t* DisplayName;
};

struct AM_MEDIA_TYPE_
{
	GUID_ majortype;
	GUID_ subtype;
	BOOL32 bFixedSizeSamples;
	BOOL32 bTemporalCompression;
	uint32_t lSampleSize;
	GUID_ formattype;
	void* pUnk;
	uint32_t cbFormat;
	uint8_t* pbFormat;
};

struct SrcStream
{
	uint32_t SrcFileIndex;
	uint32_t StreamIndex;
	float AudioVolume;
};

struct BuilderParam
{
	uint32_t SrcFileCount;
	const char16_t* const* SrcFiles;
	uint32_t SrcStreamCount;
	const SrcStream* SrcStreams;
	const char16_t* DestFile;
	int64_t MaxLength;
	uint32_t VideoCodec;
	uint32_t VideoCodecDataLen;
	const void* VideoCodecData;
	int32_t VideoKeyFrameRate;
	double VideoQuality;
	int32_t VideoWindowSize;
	intptr_t ACMDriverID;
	const void* AudioFormat;
};
#pragma pack(pop)

// COM-shaped interfaces: the IUnknown slots, then the methods in the order the C# interfaces
// declare them.
struct IUnknown_
{
	virtual HRESULT32 AVIMUX_CALL QueryInterface(const GUID_* iid, void** obj) = 0;
	virtual uint32_t AVIMUX_CALL AddRef() = 0;
	virtual uint32_t AVIMUX_CALL Release() = 0;
};

struct IVCMList_ : IUnknown_
{
	virtual BOOL32 AVIMUX_CALL Query(uint32_t index, VCM_Desc* desc) = 0;
};

struct IACMList_ : IUnknown_
{
	virtual BOOL32 AVIMUX_CALL Query(uint32_t index, ACM_Desc* desc) = 0;
};

struct IAudioCodec_ : IUnknown_
{
	virtual BOOL32 AVIMUX_CALL GetFormat(uint32_t index, AudioFormatDesc* desc) = 0;
};

struct IVideoCodec_ : IUnknown_
{
	virtual BOOL32 AVIMUX_CALL QueryConfig() = 0;
	virtual BOOL32 AVIMUX_CALL Config(void* wnd) = 0;
	virtual BOOL32 AVIMUX_CALL GetState(void* buf, int32_t* buflen) = 0;
	virtual BOOL32 AVIMUX_CALL SetState(const void* buf, int32_t buflen) = 0;
	virtual BOOL32 AVIMUX_CALL GetParam(int32_t* keyFrameRate, double* quality, int32_t* pFrames, int32_t* windowSize) = 0;
	virtual BOOL32 AVIMUX_CALL SetParam(int32_t keyFrameRate, double quality, int32_t pFrames, int32_t windowSize) = 0;
	virtual BOOL32 AVIMUX_CALL GetDefaultParam(int32_t* keyFrameRate, double* quality, int32_t* pFrames, int32_t* windowSize, int32_t* caps) = 0;
	virtual BOOL32 AVIMUX_CALL QueryAbout() = 0;
	virtual BOOL32 AVIMUX_CALL About(void* wnd) = 0;
};

struct IFileInfoReader_ : IUnknown_
{
	virtual AM_MEDIA_TYPE_* AVIMUX_CALL QueryMediaType(uint32_t index) = 0;
	virtual int64_t AVIMUX_CALL QueryMediaLength(uint32_t index) = 0;
};

struct IBuilder_ : IUnknown_
{
	virtual uint32_t AVIMUX_CALL Init(const BuilderParam* param) = 0;
	virtual BOOL32 AVIMUX_CALL GetState(uint32_t* state, double* progress) = 0;
	virtual HRESULT32 AVIMUX_CALL Cancel() = 0;
	virtual HRESULT32 AVIMUX_CALL WaitFor(uint32_t timeout) = 0;
};

// Reference counting and QueryInterface for one interface I with the IID iid.
template <class I, const GUID_& iid>
class ComObject : public I
{
	std::atomic<uint32_t> m_Refs{1};

public:
	virtual ~ComObject() {}

	HRESULT32 AVIMUX_CALL QueryInterface(const GUID_* riid, void** obj) override
	{
		if (SameGuid(*riid, IID_IUnknown_) || SameGuid(*riid, iid))
		{
			*obj = static_cast<I*>(this);
			AddRef();
			return S_OK_;
		}
		*obj = nullptr;
		return E_NOINTERFACE_;
	}

	uint32_t AVIMUX_CALL AddRef() override
	{
		return ++m_Refs;
	}

	uint32_t AVIMUX_CALL Release() override
	{
		uint32_t refs = --m_Refs;
		if (refs == 0)
		{
			delete this;
		}
		return refs;
	}
};

static std::u16string Widen(const std::string& s)
{
	return std::u16string(s.begin(), s.end());
}

// ---------------------------------------------------------------------------------------------
// Video codecs

enum
{
	CanQuality = 0x01,
	CanKeyFrame = 0x04,
	CanBFrame = 0x08,
	CanWindow = 0x10,
};

struct VideoCodecEntry
{
	uint32_t fcc;
	const char16_t* name;
	bool canCompress;
	int32_t keyFrameRate;
	double quality;
	int32_t pFrames;
	int32_t windowSize;
	int32_t caps;
};

static const VideoCodecEntry g_VideoCodecs[] = {
	{FCC('s', 'm', 'o', 't'), u"Stand-in Motion Codec", true, 15, 75.0, 0, 0, CanQuality | CanKeyFrame},
	{FCC('s', 'd', 'l', 't'), u"Stand-in Delta Codec", true, 30, 50.0, 2, 8, CanQuality | CanKeyFrame | CanBFrame | CanWindow},
	{FCC('s', 'd', 'e', 'c'), u"Stand-in Decoder", false, 0, 0.0, 0, 0, 0},
};

static const VideoCodecEntry* FindVideoCodec(uint32_t fcc)
{
	for (const VideoCodecEntry& e : g_VideoCodecs)
	{
		if (e.fcc == fcc)
		{
			return &e;
		}
	}
	return nullptr;
}

class VCMList : public ComObject<IVCMList_, IID_IVCMList_>
{
public:
	BOOL32 AVIMUX_CALL Query(uint32_t index, VCM_Desc* desc) override
	{
		if (index >= sizeof(g_VideoCodecs) / sizeof(g_VideoCodecs[0]))
		{
			return 0;
		}
		desc->fcc = g_VideoCodecs[index].fcc;
		desc->FriendlyName = g_VideoCodecs[index].name;
		desc->CanCompress = g_VideoCodecs[index].canCompress;
		return 1;
	}
};

class VideoCodec : public ComObject<IVideoCodec_, IID_IVideoCodec_>
{
	const VideoCodecEntry& m_Entry;
	std::vector<uint8_t> m_State;
	int32_t m_KeyFrameRate;
	double m_Quality;
	int32_t m_PFrames;
	int32_t m_WindowSize;

public:
	explicit VideoCodec(const VideoCodecEntry& entry)
		: m_Entry(entry), m_KeyFrameRate(entry.keyFrameRate), m_Quality(entry.quality),
		  m_PFrames(entry.pFrames), m_WindowSize(entry.windowSize)
	{
		// The state is the FourCC followed by how many times the settings were confirmed.
		m_State.resize(8);
		memcpy(m_State.data(), &entry.fcc, 4);
	}

	BOOL32 AVIMUX_CALL QueryConfig() override
	{
		return 1;
	}

	BOOL32 AVIMUX_CALL Config(void*) override
	{
		// There is no dialog here: the settings are confirmed as they are.
		if (m_State.size() >= 8)
		{
			uint32_t count;
			memcpy(&count, m_State.data() + 4, 4);
			++count;
			memcpy(m_State.data() + 4, &count, 4);
		}
		return 1;
	}

	BOOL32 AVIMUX_CALL GetState(void* buf, int32_t* buflen) override
	{
		if (buf != nullptr)
		{
			memcpy(buf, m_State.data(), m_State.size());
		}
		*buflen = (int32_t)m_State.size();
		return 1;
	}

	BOOL32 AVIMUX_CALL SetState(const void* buf, int32_t buflen) override
	{
		if (buf == nullptr || buflen < 0)
		{
			return 0;
		}
		m_State.assign((const uint8_t*)buf, (const uint8_t*)buf + buflen);
		return 1;
	}

	BOOL32 AVIMUX_CALL GetParam(int32_t* keyFrameRate, double* quality, int32_t* pFrames, int32_t* windowSize) override
	{
		*keyFrameRate = m_KeyFrameRate;
		*quality = m_Quality;
		*pFrames = m_PFrames;
		*windowSize = m_WindowSize;
		return 1;
	}

	BOOL32 AVIMUX_CALL SetParam(int32_t keyFrameRate, double quality, int32_t pFrames, int32_t windowSize) override
	{
		m_KeyFrameRate = keyFrameRate;
		m_Quality = quality;
		m_PFrames = pFrames;
		m_WindowSize = windowSize;
		return 1;
	}

	BOOL32 AVIMUX_CALL GetDefaultParam(int32_t* keyFrameRate, double* quality, int32_t* pFrames, int32_t* windowSize, int32_t* caps) override
	{
		*keyFrameRate = m_Entry.keyFrameRate;
		*quality = m_Entry.quality;
		*pFrames = m_Entry.pFrames;
		*windowSize = m_Entry.windowSize;
		*caps = m_Entry.caps;
		return 1;
	}

	BOOL32 AVIMUX_CALL QueryAbout() override
	{
		return 0;
	}

	BOOL32 AVIMUX_CALL About(void*) override
	{
		return 0;
	}
};

// ---------------------------------------------------------------------------------------------
// Audio codecs

struct AudioFormatEntry
{
	uint16_t tag;
	const char16_t* tagName;
	uint16_t channels;
	uint32_t rate;
	uint16_t bits;
	uint16_t blockAlign;
	uint16_t samplesPerBlock;	// 0: no extra bytes; else cbSize 2 holding this value
};

struct AudioDriverEntry
{
	intptr_t id;
	const char16_t* name;
	std::vector<AudioFormatEntry> formats;
};

static const std::vector<AudioDriverEntry>& AudioDrivers()
{
	static const std::vector<AudioDriverEntry> drivers = {
		{0x1001, u"Stand-in ADPCM", {
			{0x0011, u"IMA ADPCM", 1, 22050, 4, 512, 1017},
			{0x0011, u"IMA ADPCM", 2, 44100, 4, 2048, 2041},
		}},
		{0x1002, u"Stand-in G.711", {
			{0x0006, u"A-Law", 1, 8000, 8, 1, 0},
			{0x0007, u"u-Law", 1, 8000, 8, 1, 0},
		}},
		{0x1003, u"Stand-in Empty Driver", {}},
	};
	return drivers;
}

class ACMList : public ComObject<IACMList_, IID_IACMList_>
{
public:
	BOOL32 AVIMUX_CALL Query(uint32_t index, ACM_Desc* desc) override
	{
		if (index >= AudioDrivers().size())
		{
			return 0;
		}
		desc->ID = AudioDrivers()[index].id;
		desc->FriendlyName = AudioDrivers()[index].name;
		return 1;
	}
};

class AudioCodec : public ComObject<IAudioCodec_, IID_IAudioCodec_>
{
	struct Format
	{
		std::vector<uint8_t> fmt;
		const char16_t* tagName;
		std::u16string displayName;
	};
	std::vector<Format> m_Formats;

	template <class T>
	static void Put(std::vector<uint8_t>& buf, size_t offset, T value)
	{
		memcpy(buf.data() + offset, &value, sizeof(T));
	}

public:
	explicit AudioCodec(const AudioDriverEntry& driver)
	{
		for (const AudioFormatEntry& e : driver.formats)
		{
			Format f;
			uint16_t cbSize = e.samplesPerBlock != 0 ? 2 : 0;
			f.fmt.resize(18 + cbSize);
			uint32_t avg = e.samplesPerBlock != 0 ?
				(uint32_t)((uint64_t)e.rate * e.blockAlign / e.samplesPerBlock) : e.rate * e.blockAlign;
			Put<uint16_t>(f.fmt, 0, e.tag);
			Put<uint16_t>(f.fmt, 2, e.channels);
			Put<uint32_t>(f.fmt, 4, e.rate);
			Put<uint32_t>(f.fmt, 8, avg);
			Put<uint16_t>(f.fmt, 12, e.blockAlign);
			Put<uint16_t>(f.fmt, 14, e.bits);
			Put<uint16_t>(f.fmt, 16, cbSize);
			if (cbSize != 0)
			{
				Put<uint16_t>(f.fmt, 18, e.samplesPerBlock);
			}
			f.tagName = e.tagName;
			f.displayName = Widen(std::to_string(e.rate) + " Hz, " + std::to_string(e.bits) + " bit, " +
				(e.channels == 1 ? "Mono" : "Stereo"));
			m_Formats.push_back(f);
		}
	}

	BOOL32 AVIMUX_CALL GetFormat(uint32_t index, AudioFormatDesc* desc) override
	{
		if (index >= m_Formats.size())
		{
			memset(desc, 0, sizeof(*desc));
			return 0;
		}
		desc->fmt = m_Formats[index].fmt.data();
		desc->TagName = m_Formats[index].tagName;
		desc->DisplayName = m_Formats[index].displayName.c_str();
		return 1;
	}
};

// ---------------------------------------------------------------------------------------------
// RIFF files (WAVE and AVI)

struct DataRange
{
	uint64_t offset;
	uint32_t size;
};

struct MediaStream
{
	uint32_t type = 0;				// 'vids', 'auds' or another strh type
	uint32_t scale = 0, rate = 0, length = 0;	// from strh
	std::vector<uint8_t> format;	// strf or fmt chunk
	std::vector<DataRange> data;	// the stream's data chunks, in order
	uint64_t dataBytes = 0;
	AM_MEDIA_TYPE_ mt = {};
	std::vector<uint8_t> mtFormat;
	int64_t mediaLength = 0;
};

static bool ReadAt(std::ifstream& in, uint64_t offset, void* buf, size_t size)
{
	in.clear();
	in.seekg((std::streamoff)offset);
	in.read((char*)buf, (std::streamsize)size);
	return (size_t)in.gcount() == size;
}

static uint16_t Get16(const std::vector<uint8_t>& b, size_t offset)
{
	uint16_t v = 0;
	if (offset + 2 <= b.size())
	{
		memcpy(&v, b.data() + offset, 2);
	}
	return v;
}

static uint32_t Get32(const std::vector<uint8_t>& b, size_t offset)
{
	uint32_t v = 0;
	if (offset + 4 <= b.size())
	{
		memcpy(&v, b.data() + offset, 4);
	}
	return v;
}

// Walks the chunks between pos and end; LIST hdrl, strl, movi and rec are entered.
static void WalkChunks(std::ifstream& in, uint64_t pos, uint64_t end, std::vector<MediaStream>& streams)
{
	uint32_t hdr[2];
	while (pos + 8 <= end && ReadAt(in, pos, hdr, 8))
	{
		uint32_t id = hdr[0], size = hdr[1];
		uint64_t body = pos + 8;
		if (id == FCC('L', 'I', 'S', 'T'))
		{
			uint32_t listType;
			if (size >= 4 && ReadAt(in, body, &listType, 4))
			{
				if (listType == FCC('s', 't', 'r', 'l'))
				{
					streams.emplace_back();
				}
				if (listType == FCC('h', 'd', 'r', 'l') || listType == FCC('s', 't', 'r', 'l') ||
					listType == FCC('m', 'o', 'v', 'i') || listType == FCC('r', 'e', 'c', ' '))
				{
					WalkChunks(in, body + 4, std::min<uint64_t>(body + size, end), streams);
				}
			}
		}
		else if (id == FCC('f', 'm', 't', ' ') || id == FCC('s', 't', 'r', 'f') || id == FCC('s', 't', 'r', 'h'))
		{
			std::vector<uint8_t> buf(size);
			if (!ReadAt(in, body, buf.data(), size))
			{
				return;
			}
			if (id == FCC('f', 'm', 't', ' '))
			{
				streams.emplace_back();
				streams.back().type = FCC('a', 'u', 'd', 's');
			}
			if (streams.empty())
			{
				return;
			}
			if (id == FCC('s', 't', 'r', 'h'))
			{
				streams.back().type = Get32(buf, 0);
				streams.back().scale = Get32(buf, 20);
				streams.back().rate = Get32(buf, 24);
				streams.back().length = Get32(buf, 32);
			}
			else
			{
				streams.back().format = buf;
			}
		}
		else if (id == FCC('d', 'a', 't', 'a') && !streams.empty())
		{
			streams.back().data.push_back({body, size});
			streams.back().dataBytes += size;
		}
		else if (((id >> 16) == ('w' | ('b' << 8))) && isdigit(id & 0xFF) && isdigit((id >> 8) & 0xFF))
		{
			// "NNwb": audio data of stream NN in the movi list.
			size_t index = ((id & 0xFF) - '0') * 10 + (((id >> 8) & 0xFF) - '0');
			if (index < streams.size())
			{
				streams[index].data.push_back({body, size});
				streams[index].dataBytes += size;
			}
		}
		pos = body + size + (size & 1);
	}
}

static GUID_ SubtypeFromTag(uint32_t tag)
{
	GUID_ g = MEDIATYPE_Audio_;
	g.Data1 = tag;
	return g;
}

// Reads the RIFF headers of a WAVE or AVI file; returns 0 or an error code.
static uint32_t ParseMediaFile(const fs::path& file, std::vector<MediaStream>& streams)
{
	std::ifstream in(file, std::ios::binary);
	if (!in)
	{
		return E_FILENOTFOUND_;
	}
	uint32_t riff[3];
	if (!ReadAt(in, 0, riff, 12) || riff[0] != FCC('R', 'I', 'F', 'F') ||
		(riff[2] != FCC('W', 'A', 'V', 'E') && riff[2] != FCC('A', 'V', 'I', ' ')))
	{
		return E_FAIL_;
	}
	WalkChunks(in, 12, 8 + (uint64_t)riff[1], streams);
	if (streams.empty())
	{
		return E_FAIL_;
	}

	bool wave = riff[2] == FCC('W', 'A', 'V', 'E');
	for (MediaStream& s : streams)
	{
		AM_MEDIA_TYPE_& mt = s.mt;
		if (s.type == FCC('a', 'u', 'd', 's'))
		{
			// A 16-byte PCM fmt chunk becomes an 18-byte WAVEFORMATEX with cbSize 0.
			s.mtFormat = s.format;
			if (s.mtFormat.size() < 18)
			{
				s.mtFormat.resize(18, 0);
			}
			mt.majortype = MEDIATYPE_Audio_;
			mt.subtype = SubtypeFromTag(Get16(s.format, 0));
			mt.bFixedSizeSamples = 1;
			mt.lSampleSize = Get16(s.format, 12);
			mt.formattype = FORMAT_WaveFormatEx_;
			uint32_t avg = Get32(s.format, 8);
			if (wave)
			{
				s.mediaLength = avg != 0 ? (int64_t)(s.dataBytes * 10000000ULL / avg) : 0;
			}
		}
		else if (s.type == FCC('v', 'i', 'd', 's'))
		{
			// VIDEOINFOHEADER: rcSource, rcTarget, dwBitRate, dwBitErrorRate, AvgTimePerFrame,
			// then the BITMAPINFOHEADER from strf.
			s.mtFormat.assign(48, 0);
			int64_t timePerFrame = s.rate != 0 ? (int64_t)((uint64_t)s.scale * 10000000ULL / s.rate) : 0;
			memcpy(s.mtFormat.data() + 40, &timePerFrame, 8);
			s.mtFormat.insert(s.mtFormat.end(), s.format.begin(), s.format.end());
			mt.majortype = MEDIATYPE_Video_;
			mt.subtype = SubtypeFromTag(Get32(s.format, 16));
			mt.formattype = FORMAT_VideoInfo_;
		}
		if (!wave)
		{
			s.mediaLength = s.rate != 0 ? (int64_t)((uint64_t)s.length * s.scale * 10000000ULL / s.rate) : 0;
		}
		mt.cbFormat = (uint32_t)s.mtFormat.size();
		mt.pbFormat = s.mtFormat.empty() ? nullptr : s.mtFormat.data();
	}
	return 0;
}

class FileInfoReader : public ComObject<IFileInfoReader_, IID_IFileInfoReader_>
{
public:
	std::vector<MediaStream> m_Streams;

	AM_MEDIA_TYPE_* AVIMUX_CALL QueryMediaType(uint32_t index) override
	{
		return index < m_Streams.size() ? &m_Streams[index].mt : nullptr;
	}

	int64_t AVIMUX_CALL QueryMediaLength(uint32_t index) override
	{
		return index < m_Streams.size() ? m_Streams[index].mediaLength : 0;
	}
};

// ---------------------------------------------------------------------------------------------
// Builder

enum
{
	BuilderState_Init = 0,
	BuilderState_Process = 1,
	BuilderState_Terminated = 2,
};

// Reads the PCM frames of one audio stream in order, as samples from -1 to 1.
class PcmReader
{
	std::ifstream m_In;
	std::vector<DataRange> m_Data;
	size_t m_Range = 0;
	uint64_t m_Pos = 0;
	std::vector<uint8_t> m_Frame;

public:
	uint16_t m_Channels, m_Bits, m_BlockAlign;
	uint32_t m_Rate;
	uint64_t m_Frames;
	float m_Volume;

	PcmReader(const fs::path& file, const MediaStream& s, float volume)
		: m_In(file, std::ios::binary), m_Data(s.data), m_Channels(Get16(s.format, 2)),
		  m_Bits(Get16(s.format, 14)), m_BlockAlign(Get16(s.format, 12)), m_Rate(Get32(s.format, 4)),
		  m_Frames(s.dataBytes / m_BlockAlign), m_Volume(volume)
	{
		m_Frame.resize(m_BlockAlign);
	}

	// Adds the next frame, scaled by the volume, to out; false past the end of the stream.
	bool AddFrame(std::vector<float>& out)
	{
		while (m_Range < m_Data.size() && m_Pos + m_BlockAlign > m_Data[m_Range].size)
		{
			++m_Range;
			m_Pos = 0;
		}
		if (m_Range >= m_Data.size() || !ReadAt(m_In, m_Data[m_Range].offset + m_Pos, m_Frame.data(), m_BlockAlign))
		{
			return false;
		}
		m_Pos += m_BlockAlign;
		int bytes = m_Bits / 8;
		for (size_t c = 0; c < out.size(); ++c)
		{
			const uint8_t* p = m_Frame.data() + (c % m_Channels) * bytes;
			float v;
			if (bytes == 1)
			{
				v = (p[0] - 128) / 128.0f;
			}
			else
			{
				int32_t x = 0;
				memcpy((uint8_t*)&x + 4 - bytes, p, bytes);
				v = (float)(x / 2147483648.0);
			}
			out[c] += v * m_Volume;
		}
		return true;
	}
};

class Builder : public ComObject<IBuilder_, IID_IBuilder_>
{
	std::thread m_Thread;
	std::mutex m_Mutex;
	std::condition_variable m_Done;
	std::atomic<uint32_t> m_State{BuilderState_Init};
	std::atomic<double> m_Progress{0};
	std::atomic<bool> m_Cancel{false};

	std::ofstream m_Out;
	fs::path m_VideoSource;
	std::vector<std::unique_ptr<PcmReader>> m_Readers;
	uint64_t m_Frames = 0;

	void Finish()
	{
		std::lock_guard<std::mutex> lock(m_Mutex);
		m_State = BuilderState_Terminated;
		m_Done.notify_all();
	}

	void CopyVideo()
	{
		std::ifstream in(m_VideoSource, std::ios::binary);
		uint64_t size = fs::file_size(m_VideoSource), done = 0;
		std::vector<char> buf(1 << 20);
		while (!m_Cancel)
		{
			in.read(buf.data(), buf.size());
			if (in.gcount() <= 0)
			{
				break;
			}
			m_Out.write(buf.data(), in.gcount());
			done += in.gcount();
			m_Progress = size != 0 ? (double)done / size : 1.0;
		}
	}

	void MixAudio()
	{
		PcmReader& first = *m_Readers[0];
		uint16_t channels = first.m_Channels, bits = first.m_Bits, block = first.m_BlockAlign;
		uint32_t rate = first.m_Rate;
		uint8_t header[44] = {};
		m_Out.write((const char*)header, sizeof(header));

		std::vector<float> mix(channels);
		std::vector<uint8_t> out(block);
		uint64_t frame = 0;
		for (; frame < m_Frames && !m_Cancel; ++frame)
		{
			std::fill(mix.begin(), mix.end(), 0.0f);
			for (auto& r : m_Readers)
			{
				r->AddFrame(mix);
			}
			for (size_t c = 0; c < channels; ++c)
			{
				double v = std::max(-1.0, std::min(1.0, (double)mix[c]));
				int bytes = bits / 8;
				if (bytes == 1)
				{
					out[c] = (uint8_t)std::min(255.0, v * 128.0 + 128.5);
				}
				else
				{
					int64_t x = (int64_t)(v * 2147483648.0);
					int32_t s = (int32_t)std::max<int64_t>(INT32_MIN, std::min<int64_t>(INT32_MAX, x));
					memcpy(out.data() + c * bytes, (uint8_t*)&s + 4 - bytes, bytes);
				}
			}
			m_Out.write((const char*)out.data(), block);
			if ((frame & 0xFFF) == 0)
			{
				m_Progress = (double)frame / m_Frames;
			}
		}

		// The header is written last, with the sizes of what was written.
		uint32_t dataBytes = (uint32_t)(frame * block);
		uint32_t riffSize = 36 + dataBytes, fmtSize = 16, avg = rate * block;
		uint16_t tag = 1;
		memcpy(header, "RIFF", 4);
		memcpy(header + 4, &riffSize, 4);
		memcpy(header + 8, "WAVEfmt ", 8);
		memcpy(header + 16, &fmtSize, 4);
		memcpy(header + 20, &tag, 2);
		memcpy(header + 22, &channels, 2);
		memcpy(header + 24, &rate, 4);
		memcpy(header + 28, &avg, 4);
		memcpy(header + 32, &block, 2);
		memcpy(header + 34, &bits, 2);
		memcpy(header + 36, "data", 4);
		memcpy(header + 40, &dataBytes, 4);
		m_Out.seekp(0);
		m_Out.write((const char*)header, sizeof(header));
	}

	void Run()
	{
		if (m_Readers.empty())
		{
			CopyVideo();
		}
		else
		{
			MixAudio();
		}
		m_Out.close();
		m_Progress = 1.0;
		Finish();
	}

public:
	~Builder() override
	{
		m_Cancel = true;
		if (m_Thread.joinable())
		{
			m_Thread.join();
		}
	}

	uint32_t AVIMUX_CALL Init(const BuilderParam* param) override
	{
		if (m_State == BuilderState_Process)
		{
			return E_INUSE_;
		}
		if (m_Thread.joinable())
		{
			m_Thread.join();
		}
		m_Readers.clear();
		m_VideoSource.clear();
		m_Frames = 0;

		// Everything needed is copied here: the caller frees the parameters after Init.
		std::vector<std::vector<MediaStream>> files(param->SrcFileCount);
		for (uint32_t i = 0; i < param->SrcFileCount; ++i)
		{
			uint32_t ret = ParseMediaFile(fs::path(param->SrcFiles[i]), files[i]);
			if (ret != 0)
			{
				return ret;
			}
		}
		for (uint32_t i = 0; i < param->SrcStreamCount; ++i)
		{
			const SrcStream& ss = param->SrcStreams[i];
			if (ss.SrcFileIndex >= files.size() || ss.StreamIndex >= files[ss.SrcFileIndex].size())
			{
				return E_FAIL_;
			}
			const MediaStream& s = files[ss.SrcFileIndex][ss.StreamIndex];
			fs::path file(param->SrcFiles[ss.SrcFileIndex]);
			if (s.type == FCC('v', 'i', 'd', 's'))
			{
				m_VideoSource = file;
			}
			else if (s.type == FCC('a', 'u', 'd', 's'))
			{
				uint16_t bits = Get16(s.format, 14);
				if (Get16(s.format, 0) != 1 || (bits != 8 && bits != 16 && bits != 24 && bits != 32) ||
					Get16(s.format, 2) == 0 || Get16(s.format, 12) != Get16(s.format, 2) * bits / 8)
				{
					// Only PCM audio can be mixed here.
					return E_FAIL_;
				}
				m_Readers.emplace_back(new PcmReader(file, s, ss.AudioVolume));
			}
		}
		if (!m_VideoSource.empty())
		{
			m_Readers.clear();
		}
		else if (m_Readers.empty())
		{
			return E_FAIL_;
		}
		else if (param->MaxLength > 0)
		{
			m_Frames = (uint64_t)param->MaxLength * m_Readers[0]->m_Rate / 10000000ULL;
		}
		else
		{
			for (auto& r : m_Readers)
			{
				m_Frames = std::max(m_Frames, r->m_Frames);
			}
		}

		m_Out.open(fs::path(param->DestFile), std::ios::binary | std::ios::trunc);
		if (!m_Out)
		{
			m_Readers.clear();
			return E_FILENOTFOUND_;
		}
		m_Cancel = false;
		m_Progress = 0;
		m_State = BuilderState_Process;
		m_Thread = std::thread(&Builder::Run, this);
		return 0;
	}

	BOOL32 AVIMUX_CALL GetState(uint32_t* state, double* progress) override
	{
		*state = m_State;
		*progress = m_Progress;
		return 1;
	}

	HRESULT32 AVIMUX_CALL Cancel() override
	{
		m_Cancel = true;
		return S_OK_;
	}

	HRESULT32 AVIMUX_CALL WaitFor(uint32_t timeout) override
	{
		std::unique_lock<std::mutex> lock(m_Mutex);
		auto done = [this] { return m_State != BuilderState_Process; };
		if (timeout == UINT32_MAX)
		{
			m_Done.wait(lock, done);
		}
		else if (!m_Done.wait_for(lock, std::chrono::milliseconds(timeout), done))
		{
			return S_FALSE_;
		}
		return S_OK_;
	}
};

// ---------------------------------------------------------------------------------------------
// Exports

AVIMUX_EXPORT uint32_t AVIMUX_CALL FileInfoReader_Create(const char16_t* file, IFileInfoReader_** reader)
{
	FileInfoReader* r = new FileInfoReader();
	uint32_t ret = ParseMediaFile(fs::path(file), r->m_Streams);
	if (ret != 0)
	{
		r->Release();
		*reader = nullptr;
		return ret;
	}
	*reader = r;
	return 0;
}

AVIMUX_EXPORT uint32_t AVIMUX_CALL Builder_Create(IBuilder_** builder)
{
	*builder = new Builder();
	return 0;
}

AVIMUX_EXPORT BOOL32 AVIMUX_CALL VCMList_Create(IVCMList_** obj)
{
	*obj = new VCMList();
	return 1;
}

AVIMUX_EXPORT BOOL32 AVIMUX_CALL ACMList_Create(IACMList_** obj)
{
	*obj = new ACMList();
	return 1;
}

AVIMUX_EXPORT BOOL32 AVIMUX_CALL VideoCodec_Create(uint32_t fcc, IVideoCodec_** obj)
{
	const VideoCodecEntry* entry = FindVideoCodec(fcc);
	*obj = entry != nullptr ? new VideoCodec(*entry) : nullptr;
	return entry != nullptr;
}

AVIMUX_EXPORT BOOL32 AVIMUX_CALL AudioCodec_Create(intptr_t driverID, IAudioCodec_** obj)
{
	for (const AudioDriverEntry& d : AudioDrivers())
	{
		if (d.id == driverID)
		{
			*obj = new AudioCodec(d);
			return 1;
		}
	}
	*obj = nullptr;
	return 0;
}
