// Stand-in for the camera maker's native SDK and its GigE Vision cameras, which can't be had here:
// two simulated cameras on a simulated network (nothing is sent to their addresses) that make one
// frame each frame period while a stream is open, computed from the clock on each call. Frames are
// converted for real, and AVI files written through libavformat.
extern "C" {
#include <libavformat/avformat.h>
}
#include <algorithm>
#include <chrono>
#include <cstdint>
#include <cstdio>
#include <cstdlib>
#include <cstring>
#include <mutex>
#include <new>
#include <string>
#include <thread>
#include <vector>

using Clock = std::chrono::steady_clock;
enum { EVT_SUCCESS = 0, EVT_ERROR_IO = 5, EVT_ERROR_AGAIN = 11, EVT_ERROR_NODEV = 19, EVT_ERROR_INVAL = 22 };
enum { BUFFER_DEFAULT = 0, BUFFER_ZERO_COPY = 1, BUFFER_NONE = 255 };
enum : uint32_t {
  MONO8 = 17301505, BAYGR8 = 17301512, BAYRG8 = 17301513, BAYGB8 = 17301514, BAYBG8 = 17301515, BGR8 = 35127317,
  CONVERT_MONO8 = 554188801, CONVERT_MONO16 = 554713090, CONVERT_RGB8 = 587759621, CONVERT_RGB16 = 588283910,
  CONVERT_BGR8 = 587759623, CONVERT_BGR16 = 588283912
};

struct GigEVisionDeviceInfo {
  uint16_t specVersionMajor, specVersionMinor;
  uint32_t deviceMode, ipConfigOptions, ipConfigCurrent;
  // macAddress, currentIp, currentSubnetMask, defaultGateway, manufacturerName, modelName,
  // deviceVersion, manufacturerSpecifiedInfo, serialNumber, userDefinedName
  char text[10][128];
  char reserved[424];
};
static_assert(sizeof(GigEVisionDeviceInfo) == 1720);

struct EvtParamAttribute { int paramDataType; };

struct CEvredorFrameBase {
  uint32_t size_x, size_y, pixel_type, buffer_type;
  uint8_t* image;
  uint64_t buffer_size, frame_id, timestamp;
};
struct CEvredorFrame : CEvredorFrameBase {
  uint8_t* owned;  // the buffer this frame allocated and frees; a wait may hand it another in image
};
static_assert(sizeof(CEvredorFrame) == 56);

struct Device {
  GigEVisionDeviceInfo info;
  uint32_t width, height, pixelFormat, frameRate;
};
static const Device devices[] = {
  {{2, 0, 1, 7, 1, {"02:00:5e:10:00:01", "127.0.10.1", "255.0.0.0", "127.0.0.1", "Evredor (simulated)",
     "EVR-M64", "1.0.0", "mono", "SIM00001", "mono camera"}}, 64, 48, MONO8, 100},
  {{2, 0, 1, 6, 2, {"02:00:5e:10:00:02", "127.0.10.2", "255.0.0.0", "127.0.0.1", "Evredor (simulated)",
     "EVR-C64", "1.0.0", "colour", "SIM00002", "colour camera"}}, 64, 48, BAYRG8, 100},
};
static const uint32_t deviceCount = sizeof devices / sizeof *devices;

struct Buffer { uint8_t* image; uint64_t size, frame_id, timestamp; };
struct CEvredorCamera {
  const Device* device = nullptr;
  bool streaming = false;
  uint64_t made = 0, dropped = 0;
  Clock::time_point start;
  std::vector<Buffer> queued, filled;
  std::string xml;
  std::mutex lock;
};
static_assert(sizeof(CEvredorCamera) <= 192);

struct CEvredorAVIFile {
  char fileName[256];
  uint32_t framesPerSecond;
  AVFormatContext* output;
  int64_t frames;
};
static_assert(sizeof(CEvredorAVIFile) <= 296);

using Lock = std::lock_guard<std::mutex>;
static std::chrono::nanoseconds Period(const CEvredorCamera* c) { return std::chrono::nanoseconds(1000000000 / c->device->frameRate); }
static uint8_t Pattern(uint32_t x, uint32_t y, uint64_t id) { return uint8_t(x + 2 * y + id); }

// Makes each frame that is due by now: it fills the oldest queued buffer, or is dropped.
static void Produce(CEvredorCamera* c) {
  const Device& d = *c->device;
  for (auto due = c->start + Period(c) * (c->made + 1); due <= Clock::now(); due += Period(c)) {
    uint64_t id = ++c->made;
    if (c->queued.empty()) { c->dropped++; continue; }
    Buffer b = c->queued.front();
    c->queued.erase(c->queued.begin());
    for (uint32_t y = 0; y < d.height; y++)
      for (uint32_t x = 0; x < d.width; x++) b.image[y * d.width + x] = Pattern(x, y, id);
    b.frame_id = id;
    b.timestamp = due.time_since_epoch().count();  // ns
    c->filled.push_back(b);
  }
}

static void TakeCameraShape(CEvredorFrame* f, const Device& d) {
  f->size_x = d.width;
  f->size_y = d.height;
  f->pixel_type = d.pixelFormat;
}

static void NewBuffer(CEvredorFrame* f, uint64_t bytes, uint32_t type) {
  free(f->owned);
  f->image = f->owned = (uint8_t*)calloc(bytes, 1);
  f->buffer_size = bytes;
  f->buffer_type = type;
}

// The value of channel ch (0 red, 1 green, 2 blue) at x, y of a source whose red sits at rx, ry in
// each 2 x 2 cell of its Bayer pattern; rx < 0 reads the sample itself, as of a mono source.
static int Demosaic(const CEvredorFrameBase* s, uint32_t x, uint32_t y, int ch, int rx, int ry, bool bilinear) {
  auto at = [s](uint32_t i, uint32_t j) { return (int)s->image[j * s->size_x + i]; };
  auto channel = [rx, ry](uint32_t i, uint32_t j) { return 2 - ((int)(i & 1) == rx) - ((int)(j & 1) == ry); };
  if (rx < 0 || channel(x, y) == ch) return at(x, y);
  if (!bilinear)  // nearest neighbour: the cell's sample of that colour in the same row, column or diagonal
    for (int k = 1; k < 4; k++)
      if (channel(x ^ (k & 1), y ^ (k >> 1)) == ch) return at(x ^ (k & 1), y ^ (k >> 1));
  int sum = 0, n = 0;  // bilinear: the mean of that colour's samples around x, y
  for (uint32_t j = y ? y - 1 : 0; j <= y + 1 && j < s->size_y; j++)
    for (uint32_t i = x ? x - 1 : 0; i <= x + 1 && i < s->size_x; i++)
      if (channel(i, j) == ch) { sum += at(i, j); n++; }
  return sum / n;
}

extern "C" {

const char* GetSdkVersionString() { return "1.0.0 (stand-in)"; }

int ListDevices(GigEVisionDeviceInfo* list, uint32_t capacity, uint32_t* count) {
  *count = list ? std::min(capacity, deviceCount) : deviceCount;  // with a list, the number written
  for (uint32_t i = 0; list && i < *count; i++) list[i] = devices[i].info;
  return EVT_SUCCESS;
}

CEvredorCamera* ConstructCamera(CEvredorCamera* memory) { return new (memory) CEvredorCamera(); }
void DestructCamera(CEvredorCamera* camera) { camera->~CEvredorCamera(); }

int CloseCameraStream(CEvredorCamera* c) {
  Lock g(c->lock);
  if (!c->streaming) return EVT_ERROR_NODEV;
  c->streaming = false;
  c->queued.clear();
  c->filled.clear();
  return EVT_SUCCESS;
}

int CloseCamera(CEvredorCamera* c) {
  CloseCameraStream(c);
  Lock g(c->lock);
  if (!c->device) return EVT_ERROR_NODEV;
  c->device = nullptr;
  return EVT_SUCCESS;
}

int OpenCamera(CEvredorCamera* c, const GigEVisionDeviceInfo* info) {
  if (!info) return EVT_ERROR_INVAL;
  for (const Device& d : devices) {
    if (strcmp(d.info.text[8], info->text[8])) continue;
    CloseCamera(c);
    char xml[1536];
    snprintf(xml, sizeof xml,
             "<RegisterDescription ModelName=\"%s\" VendorName=\"%s\">\n"
             "  <Integer Name=\"Width\"><Value>%u</Value></Integer>\n"
             "  <Integer Name=\"Height\"><Value>%u</Value></Integer>\n"
             "  <Enumeration Name=\"PixelFormat\"><EnumEntry Name=\"%s\"><Value>%u</Value></EnumEntry></Enumeration>\n"
             "  <Float Name=\"AcquisitionFrameRate\"><Value>%u</Value></Float>\n"
             "  <Boolean Name=\"AcquisitionFrameRateEnable\"><Value>true</Value></Boolean>\n"
             "  <String Name=\"DeviceSerialNumber\"><Value>%s</Value></String>\n"
             "  <Command Name=\"AcquisitionStart\"/>\n"
             "</RegisterDescription>\n",
             d.info.text[5], d.info.text[4], d.width, d.height, d.pixelFormat == MONO8 ? "Mono8" : "BayerRG8", d.pixelFormat, d.frameRate, d.info.text[8]);
    Lock g(c->lock);
    c->device = &d;
    c->xml = xml;
    return EVT_SUCCESS;
  }
  return EVT_ERROR_NODEV;
}

const char* GetCameraGenICamXml(CEvredorCamera* c) {
  Lock g(c->lock);
  return c->device ? c->xml.c_str() : nullptr;
}

int GetCameraParamAttribute(CEvredorCamera* c, const char* name, EvtParamAttribute* attribute) {
  static const char* const kinds[] = {"Integer", "Float", "Boolean", "Enumeration", "String", "Command"};
  Lock g(c->lock);
  if (!c->device) return EVT_ERROR_NODEV;
  if (!name || !attribute) return EVT_ERROR_INVAL;
  for (int i = 0; i < 6; i++)
    if (c->xml.find("<" + std::string(kinds[i]) + " Name=\"" + name + "\"") != std::string::npos) {
      attribute->paramDataType = i + 1;
      return EVT_SUCCESS;
    }
  return EVT_ERROR_INVAL;
}

int OpenCameraStream(CEvredorCamera* c) {
  Lock g(c->lock);
  if (!c->device) return EVT_ERROR_NODEV;
  if (!c->streaming) {
    c->streaming = true;
    c->made = c->dropped = 0;
    c->start = Clock::now();
  }
  return EVT_SUCCESS;
}

CEvredorFrame* ConstructFrame(CEvredorFrame* memory) {
  memset(memory, 0, sizeof *memory);
  memory->buffer_type = BUFFER_NONE;
  return memory;
}
void DestructFrame(CEvredorFrame* frame) { free(frame->owned); }

int AllocateCameraFrameBuffer(CEvredorCamera* c, CEvredorFrame* f, int type) {
  Lock g(c->lock);
  if (!c->device) return EVT_ERROR_NODEV;
  if ((type != BUFFER_DEFAULT && type != BUFFER_ZERO_COPY)) return EVT_ERROR_INVAL;
  NewBuffer(f, (uint64_t)c->device->width * c->device->height, type);
  TakeCameraShape(f, *c->device);
  return EVT_SUCCESS;
}

int QueueCameraFrameBuffer(CEvredorCamera* c, CEvredorFrame* f) {
  Lock g(c->lock);
  if (!c->streaming) return EVT_ERROR_NODEV;
  if (f->buffer_type != BUFFER_ZERO_COPY || f->buffer_size < (uint64_t)c->device->width * c->device->height)
    return EVT_ERROR_INVAL;
  Produce(c);
  c->queued.push_back({f->image, f->buffer_size, 0, 0});
  return EVT_SUCCESS;
}

int ReleaseCameraFrameBuffer(CEvredorCamera* c, CEvredorFrame* f) {
  if (f->buffer_type == BUFFER_NONE) return EVT_ERROR_INVAL;
  Lock g(c->lock);
  for (auto* list : {&c->queued, &c->filled})
    list->erase(std::remove_if(list->begin(), list->end(),
                               [f](const Buffer& b) { return b.image == f->image; }),
                list->end());
  free(f->owned);
  f->image = f->owned = nullptr;
  f->buffer_size = 0;
  f->buffer_type = BUFFER_NONE;
  return EVT_SUCCESS;
}

int WaitCameraFrame(CEvredorCamera* c, CEvredorFrame* f, int timeout) {
  auto deadline = Clock::now() + std::chrono::milliseconds(timeout);
  for (;;) {
    Clock::time_point next;
    {
      Lock g(c->lock);
      if (!c->streaming) return EVT_ERROR_NODEV;
      Produce(c);
      if (!c->filled.empty()) {
        Buffer b = c->filled.front();
        c->filled.erase(c->filled.begin());
        TakeCameraShape(f, *c->device);
        f->buffer_type = BUFFER_ZERO_COPY;
        f->image = b.image;
        f->buffer_size = b.size;
        f->frame_id = b.frame_id;
        f->timestamp = b.timestamp;
        return EVT_SUCCESS;
      }
      next = c->start + Period(c) * (c->made + 1);
    }
    if (timeout >= 0 && Clock::now() >= deadline) return EVT_ERROR_AGAIN;
    std::this_thread::sleep_until(timeout >= 0 && deadline < next ? deadline : next);
  }
}

uint64_t GetDroppedFrameCount(CEvredorCamera* c) {
  Lock g(c->lock);
  if (c->streaming) Produce(c);
  return c->dropped;
}

int ConvertFrame(CEvredorFrame* dst, const CEvredorFrameBase* src, int color, int bitDepth, int align, void*) {
  if (!src->image) return EVT_ERROR_INVAL;
  int rx = -1, ry = -1;  // where red sits in each 2 x 2 cell of a Bayer source
  switch (src->pixel_type) {
    case MONO8: break;
    case BAYRG8: rx = 0, ry = 0; break;
    case BAYGR8: rx = 1, ry = 0; break;
    case BAYGB8: rx = 0, ry = 1; break;
    case BAYBG8: rx = 1, ry = 1; break;
    default: return EVT_ERROR_INVAL;
  }
  int channels = color == 0 ? 1 : 3;
  bool bilinear = color == 3 || color == 11, bgr = color == 9 || color == 11;
  if ((color && (color & ~10) != 1) ||  // colour 0, 1, 3, 9 or 11
      (bitDepth != 0 && bitDepth != 1 && bitDepth != 8 && bitDepth != 16) || (align != 0 && align != 1) ||
      (bitDepth == 1 && channels != 1))
    return EVT_ERROR_INVAL;
  uint32_t w = src->size_x, h = src->size_y;
  uint64_t values = (uint64_t)w * h * channels, bytes = bitDepth == 1 ? (values + 7) / 8 : values * (bitDepth == 16 ? 2 : 1);
  if (!dst->image || dst->buffer_size < bytes) NewBuffer(dst, bytes, BUFFER_DEFAULT);
  if (bitDepth == 1) memset(dst->image, 0, bytes);
  for (uint32_t y = 0; y < h; y++)
    for (uint32_t x = 0; x < w; x++)
      for (int k = 0; k < channels; k++) {
        int v = Demosaic(src, x, y, bgr ? 2 - k : k, channels == 1 ? -1 : rx, ry, bilinear);
        uint64_t i = ((uint64_t)y * w + x) * channels + k;
        if (bitDepth == 16) ((uint16_t*)dst->image)[i] = uint16_t(align ? v << 8 : v);
        else if (bitDepth == 1) dst->image[i / 8] |= v >= 128 ? 0x80 >> (i % 8) : 0;
        else dst->image[i] = uint8_t(v);
      }
  bool wide = bitDepth == 16;
  dst->pixel_type = channels == 1 ? (wide ? CONVERT_MONO16 : CONVERT_MONO8)
                    : bgr         ? (wide ? CONVERT_BGR16 : CONVERT_BGR8)
                                  : (wide ? CONVERT_RGB16 : CONVERT_RGB8);
  dst->size_x = w;
  dst->size_y = h;
  dst->frame_id = src->frame_id;
  dst->timestamp = src->timestamp;
  return EVT_SUCCESS;
}

CEvredorAVIFile* ConstructAviFile(CEvredorAVIFile* memory) {
  memset(memory, 0, sizeof *memory);
  memory->framesPerSecond = 30;
  return memory;
}

int OpenAviFile(CEvredorAVIFile* f) {
  if (!f->fileName[0] || !f->framesPerSecond || f->output) return EVT_ERROR_INVAL;
  if (avformat_alloc_output_context2(&f->output, nullptr, "avi", f->fileName) < 0 ||
      avio_open(&f->output->pb, f->fileName, AVIO_FLAG_WRITE) < 0) {
    avformat_free_context(f->output);
    f->output = nullptr;
    return EVT_ERROR_IO;
  }
  f->frames = 0;
  return EVT_SUCCESS;
}

int AppendAviFrame(CEvredorAVIFile* f, CEvredorFrame* frame) {
  if (!f->output || !frame->image) return EVT_ERROR_INVAL;
  uint32_t t = frame->pixel_type;
  int bits = t == MONO8 || t == CONVERT_MONO8 || (t >= BAYGR8 && t <= BAYBG8) ? 8
                                         : t == BGR8 || t == CONVERT_BGR8                             ? 24 : 0;
  int64_t bytes = (int64_t)frame->size_x * frame->size_y * bits / 8;
  if (!bits || frame->buffer_size < (uint64_t)bytes) return EVT_ERROR_INVAL;
  AVRational rate = {1, (int)f->framesPerSecond};
  if (!f->output->nb_streams) {  // the first frame sets the video stream
    AVStream* s = avformat_new_stream(f->output, nullptr);
    AVCodecParameters* p = s->codecpar;
    p->codec_type = AVMEDIA_TYPE_VIDEO;
    p->codec_id = AV_CODEC_ID_RAWVIDEO;
    p->codec_tag = bits == 8 ? MKTAG('Y', '8', '0', '0') : 0;
    p->format = bits == 8 ? AV_PIX_FMT_GRAY8 : AV_PIX_FMT_BGR24;
    p->bits_per_coded_sample = bits;
    p->width = frame->size_x;
    p->height = frame->size_y;
    s->time_base = rate;
    s->avg_frame_rate = av_inv_q(rate);
    if (avformat_write_header(f->output, nullptr) < 0) return EVT_ERROR_IO;
  }
  AVCodecParameters* first = f->output->streams[0]->codecpar;
  if (bits != first->bits_per_coded_sample || (int)frame->size_x != first->width || (int)frame->size_y != first->height)
    return EVT_ERROR_INVAL;
  AVPacket* p = av_packet_alloc();
  p->data = frame->image;
  p->size = (int)bytes;
  p->flags = AV_PKT_FLAG_KEY;
  p->pts = p->dts = av_rescale_q(f->frames, rate, f->output->streams[0]->time_base);
  int r = av_write_frame(f->output, p);
  av_packet_free(&p);
  if (r < 0) return EVT_ERROR_IO;
  f->frames++;
  return EVT_SUCCESS;
}

int CloseAviFile(CEvredorAVIFile* f) {
  if (!f->output) return EVT_ERROR_INVAL;
  int r = f->output->nb_streams ? av_write_trailer(f->output) : 0;
  avio_closep(&f->output->pb);
  avformat_free_context(f->output);
  f->output = nullptr;
  return r < 0 ? EVT_ERROR_IO : EVT_SUCCESS;
}

void DestructAviFile(CEvredorAVIFile* f) { CloseAviFile(f); }
}
