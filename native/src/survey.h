// A survey in memory, shared by survey.cpp (which makes, saves and loads it) and diff.cpp.
#pragma once

#include "internal.h"

// One node of at least the survey's MinBytes, by its root-relative path ("" for the root).
struct SmSurveyNode
{
    std::string rel;
    int64_t allocated, logical;
    bool dir;
};

struct SmSurvey
{
    SmSurveyMeta meta;
    std::vector<SmSurveyNode> nodes;
};
