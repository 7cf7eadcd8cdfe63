/*
 * Stand-in for the native model library (DllImport name EuclidSDKNative), built by gcc into
 * libEuclidSDKNative.so. It reads the plain text model file that README.md describes, keeps each
 * model's state and answers the ecd* calls that src makes from that state. It computes no
 * deformation, physics or drawing: update, draw and the 3D setters store what they get.
 */
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef struct { char *name; float def, min, max; } Parameter;
typedef struct { char *resourceId, *fileName; } TextureEntry;
typedef struct { char *name, *target; int mode; } Bone;
typedef struct { float x, y, width, height; } EcdRect;

typedef struct {
	char *id, *resourceId;
	int sortingOrder, needToDraw, blendMode;
	float opacity, depth, stencilThreshold;
	float *positions, *uvs;
	int16_t *indices;
	int positionsLength, uvsLength, indicesLength;
	char **stencilIds;
	unsigned char *overlaps;
	int stencilNum;
} Artmesh;

typedef struct {
	uint32_t width, height;
	float scale, offset[3];
	char *rootJointName;
	Parameter *parameters;
	TextureEntry *textures;
	Artmesh *artmeshes;
	Bone *bones;
	int parameterNum, textureNum, artmeshNum, boneNum;
} Body;

typedef struct {
	Body *body;
	float *values;
	float *boneTransforms; /* 7 floats a bone: x, y, z, rx, ry, rz, rw */
	float neckMatrix[16], modelMatrix[16], elapsedTime;
	int64_t updatedClock;
	int released, contextReady, information3D, updates, draws;
} Model;

static int64_t clock_ms;
static Model **models;
static int modelNum;
static pthread_mutex_t modelsLock = PTHREAD_MUTEX_INITIALIZER;

/* ---- reading the file ---- */

static char *copyString(const char *s)
{
	char *d = malloc(strlen(s) + 1);
	strcpy(d, s);
	return d;
}

/* Appends one zeroed element to an array of n elements of the given size; returns the new one. */
static void *grow(void **array, int *n, size_t size)
{
	*array = realloc(*array, (size_t)(*n + 1) * size);
	char *item = (char *)*array + (size_t)*n * size;
	memset(item, 0, size);
	++*n;
	return item;
}

static char *nextToken(char **cursor)
{
	char *s = *cursor + strspn(*cursor, " \t\r");
	if (*s == '\0') { *cursor = s; return NULL; }
	char *end = s + strcspn(s, " \t\r");
	if (*end != '\0') { *end++ = '\0'; }
	*cursor = end;
	return s;
}

static float nextFloat(char **cursor)
{
	char *t = nextToken(cursor);
	return t ? strtof(t, NULL) : 0.0f;
}

static char *nextString(char **cursor)
{
	char *t = nextToken(cursor);
	return copyString(t ? t : "");
}

/* Reads the rest of the line as numbers, into floats or 16-bit indices. */
static void readList(char **cursor, void **values, int *length, int isIndex)
{
	char *t;
	*length = 0;
	while ((t = nextToken(cursor)) != NULL)
	{
		if (isIndex) { *(int16_t *)grow(values, length, sizeof(int16_t)) = (int16_t)strtol(t, NULL, 10); }
		else { *(float *)grow(values, length, sizeof(float)) = strtof(t, NULL); }
	}
}

static void readLine(Body *b, char *line)
{
	char *cursor = line, *kind = nextToken(&cursor);
	Artmesh *last = b->artmeshNum > 0 ? &b->artmeshes[b->artmeshNum - 1] : NULL;
	if (kind == NULL || kind[0] == '#') { return; }
	if (strcmp(kind, "canvas") == 0)
	{
		b->width = (uint32_t)nextFloat(&cursor);
		b->height = (uint32_t)nextFloat(&cursor);
		b->scale = nextFloat(&cursor);
		for (int i = 0; i < 3; i++) { b->offset[i] = nextFloat(&cursor); }
		free(b->rootJointName);
		b->rootJointName = nextString(&cursor);
	}
	else if (strcmp(kind, "parameter") == 0)
	{
		Parameter *p = grow((void **)&b->parameters, &b->parameterNum, sizeof(Parameter));
		p->name = nextString(&cursor);
		p->def = nextFloat(&cursor);
		p->min = nextFloat(&cursor);
		p->max = nextFloat(&cursor);
	}
	else if (strcmp(kind, "texture") == 0)
	{
		TextureEntry *t = grow((void **)&b->textures, &b->textureNum, sizeof(TextureEntry));
		t->resourceId = nextString(&cursor);
		t->fileName = nextString(&cursor);
	}
	else if (strcmp(kind, "artmesh") == 0)
	{
		Artmesh *a = grow((void **)&b->artmeshes, &b->artmeshNum, sizeof(Artmesh));
		a->id = nextString(&cursor);
		a->resourceId = nextString(&cursor);
		a->sortingOrder = (int)nextFloat(&cursor);
		a->needToDraw = (int)nextFloat(&cursor);
		a->opacity = nextFloat(&cursor);
		a->depth = nextFloat(&cursor);
		a->blendMode = (int)nextFloat(&cursor);
		a->stencilThreshold = nextFloat(&cursor);
	}
	else if (strcmp(kind, "bone") == 0)
	{
		Bone *bone = grow((void **)&b->bones, &b->boneNum, sizeof(Bone));
		bone->name = nextString(&cursor);
		bone->target = nextString(&cursor);
		bone->mode = (int)nextFloat(&cursor);
	}
	else if (last == NULL) { return; }
	else if (strcmp(kind, "positions") == 0) { readList(&cursor, (void **)&last->positions, &last->positionsLength, 0); }
	else if (strcmp(kind, "uvs") == 0) { readList(&cursor, (void **)&last->uvs, &last->uvsLength, 0); }
	else if (strcmp(kind, "indices") == 0) { readList(&cursor, (void **)&last->indices, &last->indicesLength, 1); }
	else if (strcmp(kind, "stencil") == 0)
	{
		int n = last->stencilNum;
		*(char **)grow((void **)&last->stencilIds, &n, sizeof(char *)) = nextString(&cursor);
		*(unsigned char *)grow((void **)&last->overlaps, &last->stencilNum, 1) = nextFloat(&cursor) != 0.0f;
	}
}

void *ecdCreateBody(const char *buffer, int length)
{
	Body *b = calloc(1, sizeof(Body));
	char *text = malloc((size_t)length + 1), *line = text;
	memcpy(text, buffer, (size_t)length);
	text[length] = '\0';
	b->rootJointName = copyString("");
	while (line != NULL)
	{
		char *next = strchr(line, '\n');
		if (next != NULL) { *next++ = '\0'; }
		readLine(b, line);
		line = next;
	}
	free(text);
	return b;
}

void ecdReleaseBody(void *anchor)
{
	Body *b = anchor;
	for (int i = 0; i < b->parameterNum; i++) { free(b->parameters[i].name); }
	for (int i = 0; i < b->textureNum; i++) { free(b->textures[i].resourceId); free(b->textures[i].fileName); }
	for (int i = 0; i < b->boneNum; i++) { free(b->bones[i].name); free(b->bones[i].target); }
	for (int i = 0; i < b->artmeshNum; i++)
	{
		Artmesh *a = &b->artmeshes[i];
		for (int j = 0; j < a->stencilNum; j++) { free(a->stencilIds[j]); }
		free(a->id); free(a->resourceId); free(a->positions); free(a->uvs); free(a->indices);
		free(a->stencilIds); free(a->overlaps);
	}
	free(b->parameters); free(b->textures); free(b->bones); free(b->artmeshes); free(b->rootJointName);
	free(b);
}

/* ---- the body's canvas and parameters ---- */

int ecdGetCanvasRootJointNameLengthStatic(Body *b) { return (int)strlen(b->rootJointName); }
void ecdGetCanvasRootJointNameStatic(Body *b, char *name) { memcpy(name, b->rootJointName, strlen(b->rootJointName)); }
float ecdGetCanvasOffsetXStatic(Body *b) { return b->offset[0]; }
float ecdGetCanvasOffsetYStatic(Body *b) { return b->offset[1]; }
float ecdGetCanvasOffsetZStatic(Body *b) { return b->offset[2]; }
uint32_t ecdGetCanvasHeightStatic(Body *b) { return b->height; }
uint32_t ecdGetCanvasWidthStatic(Body *b) { return b->width; }
float ecdGetCanvasScaleStatic(Body *b) { return b->scale; }

int ecdGetParameterNumStatic(Body *b) { return b->parameterNum; }
int ecdGetParameterNameLengthStatic(Body *b, int index) { return (int)strlen(b->parameters[index].name); }

void ecdGetParameterInfoStatic(Body *b, int index, char *name, float *def, float *min, float *max)
{
	Parameter *p = &b->parameters[index];
	memcpy(name, p->name, strlen(p->name));
	*def = p->def;
	*min = p->min;
	*max = p->max;
}

/* ---- models ---- */

static Model *model(int id)
{
	pthread_mutex_lock(&modelsLock);
	Model *m = models[id];
	pthread_mutex_unlock(&modelsLock);
	return m;
}

static Artmesh *artmesh(int id, int index) { return &model(id)->body->artmeshes[index]; }

int ecdCreateEuclidModel(void)
{
	pthread_mutex_lock(&modelsLock);
	int id = modelNum;
	*(Model **)grow((void **)&models, &modelNum, sizeof(Model *)) = calloc(1, sizeof(Model));
	pthread_mutex_unlock(&modelsLock);
	return id;
}

/* Each model's parameter values start at the body's defaults. */
void ecdSetBody(int id, Body *b)
{
	Model *m = model(id);
	m->body = b;
	m->values = realloc(m->values, sizeof(float) * (size_t)(b->parameterNum + 1));
	for (int i = 0; i < b->parameterNum; i++) { m->values[i] = b->parameters[i].def; }
	free(m->boneTransforms);
	m->boneTransforms = calloc((size_t)b->boneNum * 7 + 1, sizeof(float));
}

void ecdInitContext(int id) { model(id)->contextReady = 1; }
void ecdSetClock(int64_t time) { clock_ms = time; }
int ecdUpdate(int id) { Model *m = model(id); m->updatedClock = clock_ms; m->updates++; return 0; }
int ecdDrawEachLayer(int id) { model(id)->draws++; return 0; }

/* Marks the model released and keeps its memory: a worker thread may still be ending an update. */
int ecdRelease(int id) { model(id)->released = 1; return 0; }

/* ---- art meshes ---- */

int ecdGetArtmeshesNum(int id) { return model(id)->body->artmeshNum; }

void ecdGetArtmeshInfoLength(int id, int index, int *idNameLength, int *resourceIdLength)
{
	Artmesh *a = artmesh(id, index);
	*idNameLength = (int)strlen(a->id);
	*resourceIdLength = (int)strlen(a->resourceId);
}

void ecdGetArtmeshInfo(int id, int index, char *idName, char *resourceId)
{
	Artmesh *a = artmesh(id, index);
	memcpy(idName, a->id, strlen(a->id));
	memcpy(resourceId, a->resourceId, strlen(a->resourceId));
}

int ecdGetArtmeshSortingOrder(int id, int index) { return artmesh(id, index)->sortingOrder; }
int ecdGetArtmeshNeedToDraw(int id, int index) { return artmesh(id, index)->needToDraw; }
float ecdGetArtmeshOpacity(int id, int index) { return artmesh(id, index)->opacity; }
float ecdGetArtmeshDepth(int id, int index) { return artmesh(id, index)->depth; }
int ecdGetArtmeshBlendMode(int id, int index) { return artmesh(id, index)->blendMode; }
float ecdGetArtmeshStencilThreshold(int id, int index) { return artmesh(id, index)->stencilThreshold; }
int ecdGetArtmeshStencilNum(int id, int index) { return artmesh(id, index)->stencilNum; }
unsigned char *ecdGetArtmeshStencilOverlaps(int id, int index) { return artmesh(id, index)->overlaps; }

int ecdGetArtmeshStencilIdLength(int id, int index, int stencilIndex)
{
	return (int)strlen(artmesh(id, index)->stencilIds[stencilIndex]);
}

void ecdGetArtmeshStencilId(int id, int index, int stencilIndex, char *out)
{
	const char *s = artmesh(id, index)->stencilIds[stencilIndex];
	memcpy(out, s, strlen(s));
}

int ecdGetArtmeshPositionsLength(int id, int index) { return artmesh(id, index)->positionsLength; }
float *ecdGetArtmeshPositionsPtr(int id, int index) { return artmesh(id, index)->positions; }
int ecdGetArtmeshIndicesLength(int id, int index) { return artmesh(id, index)->indicesLength; }
int16_t *ecdGetArtmeshIndicesPtr(int id, int index) { return artmesh(id, index)->indices; }
int ecdGetArtmeshUVsLength(int id, int index) { return artmesh(id, index)->uvsLength; }
float *ecdGetArtmeshUVsPtr(int id, int index) { return artmesh(id, index)->uvs; }

/* The box round the positions' x, y pairs. */
EcdRect ecdGetArtmeshBounds(int id, int index)
{
	Artmesh *a = artmesh(id, index);
	EcdRect r = { 0, 0, 0, 0 };
	for (int i = 0; i + 1 < a->positionsLength; i += 2)
	{
		float x = a->positions[i], y = a->positions[i + 1];
		if (i == 0) { r.x = r.width = x; r.y = r.height = y; continue; }
		if (x < r.x) { r.x = x; }
		if (y < r.y) { r.y = y; }
		if (x > r.width) { r.width = x; }
		if (y > r.height) { r.height = y; }
	}
	r.width -= r.x;
	r.height -= r.y;
	return r;
}

static const char *textureFileName(int id, const char *resourceId)
{
	Body *b = model(id)->body;
	for (int i = 0; i < b->textureNum; i++)
	{
		if (strcmp(b->textures[i].resourceId, resourceId) == 0) { return b->textures[i].fileName; }
	}
	return "";
}

int ecdGetArtmeshTextureFileNameLength(int id, const char *resourceId) { return (int)strlen(textureFileName(id, resourceId)); }

void ecdGetArtmeshTextureFileName(int id, const char *resourceId, char *fileName)
{
	const char *s = textureFileName(id, resourceId);
	memcpy(fileName, s, strlen(s));
}

/* ---- a model's parameters ---- */

int ecdGetParameterNum(int id) { return model(id)->body->parameterNum; }
int ecdGetParameterNameLength(int id, int index) { return ecdGetParameterNameLengthStatic(model(id)->body, index); }

void ecdGetParameterInfo(int id, int index, char *name, float *def, float *min, float *max)
{
	ecdGetParameterInfoStatic(model(id)->body, index, name, def, min, max);
}

static int parameterIndex(Model *m, const char *name)
{
	for (int i = 0; i < m->body->parameterNum; i++)
	{
		if (strcmp(m->body->parameters[i].name, name) == 0) { return i; }
	}
	return -1;
}

float ecdGetParameterValue(int id, const char *name)
{
	Model *m = model(id);
	int i = parameterIndex(m, name);
	return i < 0 ? 0.0f : m->values[i];
}

/* An unknown name stores nothing and answers -1. */
int ecdSetParameterValue(int id, const char *name, float value)
{
	Model *m = model(id);
	int i = parameterIndex(m, name);
	if (i < 0) { return -1; }
	m->values[i] = value;
	return 0;
}

/* ---- bones and the 3D information ---- */

int ecdGetBonesNum(int id) { return model(id)->body->boneNum; }
int ecdGetBoneNameLength(int id, int boneIndex) { return (int)strlen(model(id)->body->bones[boneIndex].name); }
int ecdGetBoneTargetJointNameLength(int id, int boneIndex) { return (int)strlen(model(id)->body->bones[boneIndex].target); }

int ecdGetBoneTargetJointName(int id, int boneIndex, char *targetJoint)
{
	const char *s = model(id)->body->bones[boneIndex].target;
	memcpy(targetJoint, s, strlen(s));
	return (int)strlen(s);
}

void ecdGetBoneState(int id, int boneIndex, char *name, int *mode)
{
	Bone *b = &model(id)->body->bones[boneIndex];
	memcpy(name, b->name, strlen(b->name));
	*mode = b->mode;
}

void ecdSetAnimationBoneTransform(int id, int boneIndex, float x, float y, float z, float rx, float ry, float rz, float rw)
{
	float t[7] = { x, y, z, rx, ry, rz, rw };
	memcpy(model(id)->boneTransforms + boneIndex * 7, t, sizeof(t));
}

/* The stand-in projects nothing: it gives back the position last set for the bone. */
void ecdDebugGetProjectedPosition(int id, int boneIndex, float *pos) { memcpy(pos, model(id)->boneTransforms + boneIndex * 7, sizeof(float) * 3); }

void ecdSetNeckJointMatrix(int id, const float *matrix44) { memcpy(model(id)->neckMatrix, matrix44, sizeof(float) * 16); }
void ecdSetModelMatrix(int id, const float *matrix44) { memcpy(model(id)->modelMatrix, matrix44, sizeof(float) * 16); }
void ecdSetPhysicsElapsedTime(int id, float elapsedTime) { model(id)->elapsedTime = elapsedTime; }
void ecdInitializeInformation3D(int id) { model(id)->information3D = 1; }
void ecdUpdateInformation3D(int id) { model(id)->information3D++; }
